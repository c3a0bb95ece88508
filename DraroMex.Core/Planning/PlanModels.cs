namespace DraroMex.Core.Planning;

/// <summary>
/// A .NET project found in the working directory.
/// </summary>
public class ProjectInfo
{
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string Directory { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
}

/// <summary>
/// One phase of a plan, holding its tasks.
/// </summary>
public class PlanPhase
{
    public List<PlanTask> Tasks { get; set; } = new();
}

/// <summary>
/// One task of a plan phase.
/// </summary>
public class PlanTask
{
    public PlanTaskStatus Status { get; set; } = PlanTaskStatus.Pending;
}
