namespace DraroMex.LLM;

/// <summary>
/// A tool offered to the model, its parameters described as a JSON-schema object.
/// </summary>
public class ToolDefinition
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public ToolParameters Parameters { get; set; } = new();
}

/// <summary>
/// The properties of a tool's parameter object and which of them are required.
/// </summary>
public class ToolParameters
{
    public Dictionary<string, ToolProperty> Properties { get; set; } = new();
    public List<string> Required { get; set; } = new();
}

/// <summary>
/// One tool parameter: JSON-schema type ("string", "integer", "boolean") and description.
/// </summary>
public class ToolProperty
{
    public string Type { get; set; } = "string";
    public string Description { get; set; } = "";
}
