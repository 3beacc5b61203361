using System.Collections.Immutable;

namespace LORVEVEL.Core;

/// <summary>
/// Each type has its own store, so one (guid, parameter) key can hold a bool, a string and an int
/// independently. Parameter names match case-sensitively.
/// </summary>
public class MetricSettings
{
    // Mapping from a GUID and Parameter to a bool
    private Dictionary<(Guid, string), bool> boolDictionary = new Dictionary<(Guid, string), bool>();

    // Mapping from a GUID and Parameter to a string
    private Dictionary<(Guid, string), string> stringDictionary = new Dictionary<(Guid, string), string>();

    // Mapping from a GUID and Parameter to an int
    private Dictionary<(Guid, string), int> intDictionary = new Dictionary<(Guid, string), int>();

    /// <summary>
    /// Null means the value was never set. A stored false comes back as false.
    /// </summary>
    public bool? TryGetBoolParameterValue(Guid guid, string parameter)
    {
        // Check if the dictionary contains a key that matches the given GUID and parameter
        if (boolDictionary.TryGetValue((guid, parameter), out bool value))
        {
            return value;
        }
        // Return default value if the key is not found
        return null;
    }

    // Function to get a string for a given GUID and parameter
    public string? TryGetStringParameterValue(Guid guid, string parameter)
    {
        // Check if the dictionary contains a key that matches the given GUID and parameter
        if (stringDictionary.TryGetValue((guid, parameter), out string? value))
        {
            return value;
        }
        // Return default value if the key is not found
        return null;
    }

     // Function to get a int for a given GUID and parameter
    public int TryGetIntParameterValue(Guid guid, string parameter)
    {
        // Check if the dictionary contains a key that matches the given GUID and parameter
        if (intDictionary.TryGetValue((guid, parameter), out int value))
        {
            // An unset int reads as 0, so an unset value and a stored 0 cannot be told apart.
            return value;
        }
        // Return default value if the key is not found
        return 0; //initialize to 0
    }

    /// <summary>
    /// Setting a value overwrites any earlier value for the same key.
    /// </summary>
    public void SetBoolParameterValue(Guid guid, string parameter, bool value)
    {
        // Create the key and set the value in the dictionary
        boolDictionary[(guid, parameter)] = value;
    }

    // Function to set a string for a given GUID and parameter
    public void SetStringParameterValue(Guid guid, string parameter, string value)
    {
        // Create the key and set the value in the dictionary
        stringDictionary[(guid, parameter)] = value;
    }

     // Function to set a int for a given GUID and parameter
    public void SetIntParameterValue(Guid guid, string parameter, int value)
    {
        // Create the key and set the value in the dictionary
        intDictionary[(guid, parameter)] = value;
    }
}
