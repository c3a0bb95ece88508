/*
 * Checks how ProjectPlan counts tasks across phases when some of them are skipped or failed.
 */
using DraroMex.Core.Planning;
using Xunit;

namespace DraroMex.Tests.Core;

public class ProjectPlanTests
{
    [Fact]
    public void SkippedAndFailedTasksCountInTheTotalButNotAsCompleted()
    {
        var plan = new ProjectPlan();
        Assert.Equal(0, plan.Progress);

        plan.Phases.Add(new PlanPhase { Tasks = { new() { Status = PlanTaskStatus.Completed }, new() { Status = PlanTaskStatus.Skipped } } });
        plan.Phases.Add(new PlanPhase { Tasks = { new() { Status = PlanTaskStatus.Failed }, new() { Status = PlanTaskStatus.Completed } } });

        Assert.Equal(4, plan.TotalTasks);
        Assert.Equal(2, plan.CompletedTasks);
        // Two completed tasks out of four give 50, and an empty plan, checked above, gives 0.
        Assert.Equal(50, plan.Progress);
    }
}
