// Host stand-in: the device framework of the field data collection application (ELBELIA.Devices),
// with only the members the plug-in and the printing library call. The real framework ships with
// the host, which cannot be had here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.Logging;

namespace ELBELIA
{
    /// <summary>
    /// An error a device raises; the host's handler may set Retry when CanRetry is true.
    /// Declared here, outside the imported namespaces, so it is found before System.IO.ErrorEventArgs.
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(string message, Exception exception)
        {
            Message = message;
            Exception = exception;
        }

        public string Message { get; }

        public Exception Exception { get; }

        public bool CanRetry { get; set; }

        public bool Retry { get; set; }
    }
}

namespace ELBELIA.Devices
{
    public class WarningEventArgs : EventArgs
    {
        public WarningEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public interface IDiagnosticsProvider
    {
    }

    public interface IDiagnosticLogger
    {
    }

    public enum DiagnosticLoggerStyle
    {
        None,
    }

    public interface IDescriptionProvider
    {
    }

    public interface ISettingsProvider
    {
        IEnumerable<DeviceProperty> Settings { get; }

        /// <summary>
        /// Sets a setting from its value or its text; with validate, a value the validator
        /// refuses is not set and false is returned.
        /// </summary>
        bool SetSetting(string name, object value, bool validate);

        Task SaveSettings();
    }

    public interface IInfoProvider
    {
        IEnumerable<DeviceProperty> Info { get; }
    }

    /// <summary>
    /// One registered property: its metadata, its value and, once AsInfo or AsSetting has been
    /// called, where the settings panel shows it.
    /// </summary>
    public class DeviceProperty
    {
        public DeviceProperty(string name, Type type, object value, DevicePropertyMetadata metadata, DevicePropertyValueMetadata valueMetadata)
        {
            Name = name;
            Type = type;
            Value = value;
            Metadata = metadata;
            ValueMetadata = valueMetadata ?? new DevicePropertyValueMetadata();
        }

        public string Name { get; }

        public Type Type { get; }

        public object Value { get; set; }

        public DevicePropertyMetadata Metadata { get; }

        public DevicePropertyValueMetadata ValueMetadata { get; }

        public DevicePropertyGrouping Grouping { get; private set; }

        public bool IsSetting { get; private set; }

        public DeviceProperty AsInfo(DevicePropertyGrouping grouping)
        {
            Grouping = grouping;
            return this;
        }

        public DeviceProperty AsSetting(DevicePropertyGrouping grouping)
        {
            Grouping = grouping;
            IsSetting = true;
            return this;
        }
    }

    /// <summary>
    /// A registry of named properties, registered by name or by a property expression.
    /// </summary>
    public class ComponentContainer
    {
        private readonly Dictionary<string, DeviceProperty> _properties = new Dictionary<string, DeviceProperty>();

        public IEnumerable<DeviceProperty> RegisteredProperties => _properties.Values;

        public static string GetPropertyName<T>(Expression<Func<T>> property)
        {
            return ((MemberExpression)property.Body).Member.Name;
        }

        protected DeviceProperty RegisterProperty<T>(string name, DevicePropertyMetadata metadata, DevicePropertyValueMetadata valueMetadata = null)
        {
            var property = new DeviceProperty(name, typeof(T), default(T), metadata, valueMetadata);
            _properties.Add(name, property);
            return property;
        }

        protected DeviceProperty RegisterProperty<T>(Expression<Func<T>> property, DevicePropertyMetadata metadata, DevicePropertyValueMetadata valueMetadata = null)
        {
            return RegisterProperty<T>(GetPropertyName(property), metadata, valueMetadata);
        }

        protected DeviceProperty GetProperty(string name)
        {
            return _properties[name];
        }

        protected T GetPropertyValue<T>(string name)
        {
            return (T)_properties[name].Value;
        }

        protected T GetPropertyValue<T>(Expression<Func<T>> property)
        {
            return GetPropertyValue<T>(GetPropertyName(property));
        }

        protected void SetPropertyValue<T>(string name, T value)
        {
            _properties[name].Value = value;
        }

        protected void SetPropertyValue<T>(Expression<Func<T>> property, T value)
        {
            SetPropertyValue(GetPropertyName(property), value);
        }
    }

    /// <summary>
    /// A device as the host sees it: enabled and disabled, its settings and info listed for the
    /// settings panel, its warnings and errors raised to the host.
    /// </summary>
    public abstract class Device : ComponentContainer, IEnableable, ISettingsProvider, IInfoProvider, IDiagnosticsProvider
    {
        protected Device(ILoggerFactory loggerFactory)
        {
            Logger = loggerFactory.CreateLogger(GetType().FullName);
        }

        public event EventHandler<WarningEventArgs> WarningOccurred;

        public event EventHandler<ErrorEventArgs> ErrorOccurred;

        public abstract IDescriptionProvider DescriptionProvider { get; }

        public virtual string DisplayName => Name;

        public abstract string ImagePath { get; }

        public IEnumerable<DeviceProperty> Info => RegisteredProperties.Where(p => p.Grouping != null && !p.IsSetting);

        public bool IsEnabled { get; private set; }

        public abstract string Name { get; }

        public IEnumerable<DeviceProperty> Settings => RegisteredProperties.Where(p => p.IsSetting);

        public abstract string Version { get; }

        protected ILogger Logger { get; }

        public async Task<bool> Enable()
        {
            IsEnabled = await EnableDevice();
            return IsEnabled;
        }

        public async Task Disable()
        {
            await DisableDevice();
            IsEnabled = false;
        }

        public Task SaveSettings()
        {
            return SaveSettingsCore();
        }

        public bool SetSetting(string name, object value, bool validate)
        {
            var property = GetProperty(name);
            if (value is string text && property.Type != typeof(string))
            {
                value = Convert.ChangeType(text, property.Type, CultureInfo.InvariantCulture);
            }

            if (validate && property.ValueMetadata.Validator != null && !property.ValueMetadata.Validator.IsValid(value))
            {
                return false;
            }

            property.Value = value;
            return true;
        }

        protected abstract Task DisableDevice();

        protected abstract Task<bool> EnableDevice();

        protected void RaiseErrorOccurred(ErrorEventArgs args)
        {
            ErrorOccurred?.Invoke(this, args);
        }

        protected void RaiseWarningOccurred(WarningEventArgs args)
        {
            WarningOccurred?.Invoke(this, args);
        }

        protected virtual Task SaveSettingsCore()
        {
            return Task.CompletedTask;
        }
    }
}

namespace ELBELIA.Devices.DeviceProperties
{
    public enum Units
    {
        None,
        Pounds,
        Percent,
        PoundsPerBushel,
    }

    public static class DevicePropertyUnits
    {
        public const Units None = Units.None;
    }

    /// <summary>
    /// Converts a pick-list setting between its value and the panel's string and index forms.
    /// </summary>
    public abstract class PickListValueFormatter
    {
        public abstract IList<string> PickListValues { get; }

        public abstract int? GetValueAsInt(object value);

        public abstract string GetValueAsString(object value, Units unit);

        public abstract object GetValueFromInt(int value);

        public abstract object GetValueFromString(string value);
    }

    public interface IPropertyValueValidator
    {
        bool IsValid(object value);
    }

    public class NumericPropertyValueValidator : IPropertyValueValidator
    {
        public NumericPropertyValueValidator(double minimum, double maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        public double Minimum { get; }

        public double Maximum { get; }

        public bool IsValid(object value)
        {
            var number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return number >= Minimum && number <= Maximum;
        }
    }

    public class DevicePropertyMetadata
    {
        public DevicePropertyMetadata(string displayName, string description = null)
        {
            DisplayName = displayName;
            Description = description;
        }

        public string DisplayName { get; }

        public string Description { get; }
    }

    public class DevicePropertyValueMetadata
    {
        public DevicePropertyValueMetadata()
        {
        }

        public DevicePropertyValueMetadata(PickListValueFormatter pickList)
        {
            PickList = pickList;
        }

        public DevicePropertyValueMetadata(IPropertyValueValidator validator, Units units)
        {
            Validator = validator;
            Units = units;
        }

        public PickListValueFormatter PickList { get; }

        public IPropertyValueValidator Validator { get; }

        public Units Units { get; }
    }

    public class DevicePropertyGrouping
    {
        public DevicePropertyGrouping(string category, string group)
        {
            Category = category;
            Group = group;
        }

        public string Category { get; }

        public string Group { get; }

        public string CategoryDisplayName { get; set; }

        public string GroupDisplayName { get; set; }
    }

    /// <summary>
    /// Formats and units of the grain gage's readings, as the map stores them.
    /// </summary>
    public static class GrainGageDataUnits
    {
        public const string WeightDataSourceFormatter = "0.00";
        public const Units WeightDataSourceUnits = Units.Pounds;
        public const string MoistureDataSourceFormatter = "0.0";
        public const Units MoistureDataSourceUnits = Units.Percent;
        public const string TestWeightDataSourceFormatter = "0.0";
        public const Units TestWeightDataSourceUnits = Units.PoundsPerBushel;
    }

    public static class DevicePropertyFormatter
    {
        public static string ConvertToDisplayUnitsShort(Units units)
        {
            switch (units)
            {
                case Units.Pounds:
                    return " lb";
                case Units.Percent:
                    return "%";
                case Units.PoundsPerBushel:
                    return " lb/bu";
                default:
                    return string.Empty;
            }
        }
    }
}

namespace ELBELIA.Devices.Scripting
{
    public enum CycleScriptType
    {
        PreCycle,
    }

    public enum DeviceScriptStatus
    {
        Completed,
    }
}
