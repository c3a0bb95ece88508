using DraroMex.Core.Protocol;

namespace DraroMex.Interactive;

/// <summary>
/// Registry for tool handlers that can be invoked by the agent.
/// </summary>
public class ToolRegistry
{
    private readonly Dictionary<string, IToolHandler> _tools = new();

    /// <summary>
    /// Register a tool handler instance.
    /// </summary>
    public void Register(IToolHandler tool)
    {
        // A second handler registered under the same name replaces the first rather than throwing.
        _tools[tool.Name] = tool;
    }

    /// <summary>
    /// Execute a registered tool by name.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(string name, Dictionary<string, object?> parameters)
    {
        // An unknown name is reported as a failed result instead of an exception, so the agent
        // sees the error text.
        if (!_tools.TryGetValue(name, out var tool))
        {
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Error = $"Tool not found: {name}"
            });
        }

        return tool.ExecuteAsync(parameters);
    }

    /// <summary>
    /// Get all registered tool handler instances.
    /// </summary>
    public IEnumerable<IToolHandler> GetAll()
    {
        // This is a live view of the dictionary values, so registering while a caller enumerates
        // it will throw.
        return _tools.Values;
    }
}
