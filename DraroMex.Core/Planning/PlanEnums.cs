namespace DraroMex.Core.Planning;

/// <summary>
/// Status of a plan phase
/// </summary>
public enum PlanPhaseStatus
{
    /// <summary>
    /// The three status enums share values 0 to 3, so the same number means the same state at
    /// phase, plan and task level.
    /// </summary>
    Pending = 0,
    InProgress = 1,
    Completed = 2,
    Failed = 3
}

/// <summary>
/// Status of a whole plan
/// </summary>
public enum PlanStatus
{
    Pending = 0,
    InProgress = 1,
    Completed = 2,
    Failed = 3
}

/// <summary>
/// Status of a single plan task
/// </summary>
public enum PlanTaskStatus
{
    Pending = 0,
    InProgress = 1,
    Completed = 2,
    Failed = 3,
    /// <summary>
    /// Skipped exists only for tasks; phases and plans have no matching value.
    /// </summary>
    Skipped = 4
}

/// <summary>
/// Kind of work a plan task performs
/// </summary>
public enum PlanTaskType
{
    CreateFile = 0,
    ModifyFile = 1,
    CreateDirectory = 2,
    Analyze = 3,
    Build = 4,
    Test = 5,
    Refactor = 6,
    Configure = 7
}
