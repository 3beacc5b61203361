namespace LORVEVEL.Core;

/// <summary>
/// Values are keyed by metric id and parameter name; each type has its own store, so the same key
/// can hold an int and a bool at once.
/// </summary>
public class MetricSettings
{
    private Dictionary<(Guid guid, string parameter), int> intDictionary = new();
    private Dictionary<(Guid guid, string parameter), bool> boolDictionary = new();
    private Dictionary<(Guid guid, string parameter), string> stringDictionary = new();

    public bool? TryGetBoolParameterValue(Guid guid, string parameter)
    {
        return boolDictionary.TryGetValue((guid, parameter), out var result)
            ? result
            : null;
    }
    
    public string? TryGetStringParameterValue(Guid guid, string parameter)
    {
        return stringDictionary.TryGetValue((guid, parameter), out var result)
            ? result
            : null;
    }
    
    /// <summary>
    /// Unlike the bool and string getters, a missing value returns 0, so an unset value cannot be
    /// told apart from 0.
    /// </summary>
    public int TryGetIntParameterValue(Guid guid, string parameter)
    {
        return intDictionary.TryGetValue((guid, parameter), out var result)
            ? result
            : 0;
    }
    
    public void SetBoolParameterValue(Guid guid, string parameter, bool value)
    {
        boolDictionary[(guid, parameter)] = value;
    }
    
    public void SetStringParameterValue(Guid guid, string parameter, string value)
    {
        stringDictionary[(guid, parameter)] = value;
    }
    
    public void SetIntParameterValue(Guid guid, string parameter, int value)
    {
        intDictionary[(guid, parameter)] = value;
    }
}
