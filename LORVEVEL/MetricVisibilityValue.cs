/*
 * Immutable description of one metric: its id, name, whether it is shown, whether it can be
 * configured and its configured value, all set once by the constructor.
 */
using System;

namespace LORVEVEL
{
    public class MetricVisibilityValue
    {
        public Guid Id { get;  }
        public string Name { get; }
        public bool IsVisible { get;}
        public bool IsConfigurable { get; }
        public string ConfiguredValue { get; }

        public MetricVisibilityValue(Guid id, string name, bool isVisible, bool isConfigurable, string configuredValue)
        {
            Id = id;
            Name = name;

            IsVisible = isVisible;
            IsConfigurable = isConfigurable;
            ConfiguredValue = configuredValue;
        }
    }
}
