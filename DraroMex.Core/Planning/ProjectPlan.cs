/*
 * Describes a plan as phases of tasks, with task totals and percentage progress recomputed from
 * the task statuses on every read.
 */
namespace DraroMex.Core.Planning;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Plan for executing a coding task
/// </summary>
public class ProjectPlan
{
    public string Objective { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<PlanPhase> Phases { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public PlanStatus Status { get; set; } = PlanStatus.Pending;
    public int TotalTasks => Phases.Sum(p => p.Tasks.Count);
    public int CompletedTasks => Phases.Sum(p => p.Tasks.Count(t => t.Status == PlanTaskStatus.Completed));
    /// <summary>
    /// Only Completed counts as done: 3 of 4 gives 75, and zero tasks gives 0.
    /// </summary>
    public double Progress => TotalTasks > 0 ? (double)CompletedTasks / TotalTasks * 100 : 0;
}
