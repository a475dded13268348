// Stand-in for the ACM Server's connection-profile tooling (Calbevia.ACMServer.PluginTools.ConnectionProfile), which can't be had here.
// The host hands in the entered properties and the plug-in's property definitions; each validator checks the property whose
// definition's display name is its label, by its kind, and each failure adds a Status to ErrorMessages.
using System;
using System.Collections.Generic;
using System.Linq;
using Calbevia.ACMServer.Permissions.Common;
using Calbevia.ACMServer.Plugins;

namespace Calbevia.ACMServer.Permissions.Common
{
    public enum ErrorState
    {
        None,
        Warning,
        Error
    }

    public static class Core
    {
        public class Status
        {
            public Status(ErrorState state, string message)
            {
                State = state;
                Message = message;
            }

            public ErrorState State { get; }
            public string Message { get; }

            public override string ToString() => $"{State}: {Message}";
        }
    }
}

namespace Calbevia.ACMServer.PluginTools.ConnectionProfile
{
    public abstract class ValidationWrapper
    {
        private IEnumerable<ACMSProperty> _properties;
        private IEnumerable<ACMSPropertyDefinition> _propertyDefinitions = Enumerable.Empty<ACMSPropertyDefinition>();

        public List<Core.Status> ErrorMessages { get; } = new List<Core.Status>();

        public List<ACMSProperty> EditableProperties { get; } = new List<ACMSProperty>();

        /// <summary>
        /// What the host hands in: the properties entered in the connection profile and the plug-in's property definitions.
        /// </summary>
        public void Load(IEnumerable<ACMSProperty> properties, IEnumerable<ACMSPropertyDefinition> propertyDefinitions)
        {
            _properties = properties?.ToList();
            _propertyDefinitions = propertyDefinitions?.ToList() ?? new List<ACMSPropertyDefinition>();
        }

        public abstract bool Validate();

        protected abstract bool RequireUserIdentity();

        /// <summary>
        /// The entered properties, or null when none were handed in.
        /// </summary>
        protected IEnumerable<ACMSProperty> GetFilledPropertiesFromXmlEntity()
        {
            return _properties;
        }

        /// <summary>
        /// Checks the property that the validator's label names; a failure adds a Status to ErrorMessages.
        /// </summary>
        protected bool Validate(ACMSProperty_ValidatorBase validator, IEnumerable<ACMSProperty> properties)
        {
            var definition = _propertyDefinitions.FirstOrDefault(d => string.Equals(d.DisplayName, validator.Label, StringComparison.Ordinal));
            string key = definition?.Key ?? validator.Label;
            string value = properties?.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase))?.Value;

            string error = string.IsNullOrEmpty(value)
                               ? (validator.Required ? "a value is required." : null)
                               : validator.Check(value);
            if (error != null)
            {
                ErrorMessages.Add(new Core.Status(ErrorState.Error, $"{validator.Label}: {error}"));
                return false;
            }

            return true;
        }
    }

    public abstract class ACMSProperty_ValidatorBase
    {
        protected ACMSProperty_ValidatorBase(string label, string description, bool required)
        {
            Label = label;
            Description = description;
            Required = required;
        }

        public string Label { get; }
        public string Description { get; }
        public bool Required { get; }

        /// <summary>
        /// The error of a value that is not empty, or null when it is valid.
        /// </summary>
        public abstract string Check(string value);
    }

    public class Validator_StringLength : ACMSProperty_ValidatorBase
    {
        private readonly int? _maxLength;

        public Validator_StringLength(string label, string description, bool required, int? maxLength, bool isPassword, bool trim, bool multiline)
            : base(label, description, required)
        {
            _maxLength = maxLength;
        }

        public override string Check(string value)
        {
            return _maxLength.HasValue && value.Length > _maxLength.Value ? $"at most {_maxLength} characters." : null;
        }
    }

    public class Validator_UInt16 : ACMSProperty_ValidatorBase
    {
        public Validator_UInt16(string label, string description, bool required, bool allowZero, bool hexadecimal, bool readOnly)
            : base(label, description, required)
        {
        }

        public override string Check(string value)
        {
            return ushort.TryParse(value, out _) ? null : $"'{value}' is not a whole number from {ushort.MinValue} to {ushort.MaxValue}.";
        }
    }

    public class Validator_Byte : ACMSProperty_ValidatorBase
    {
        private readonly byte _minimum;
        private readonly byte _maximum;

        public Validator_Byte(string label, string description, bool required, byte minimum, byte maximum, bool hexadecimal, bool readOnly)
            : base(label, description, required)
        {
            _minimum = minimum;
            _maximum = maximum;
        }

        public override string Check(string value)
        {
            return byte.TryParse(value, out byte number) && number >= _minimum && number <= _maximum
                       ? null
                       : $"'{value}' is not a whole number from {_minimum} to {_maximum}.";
        }
    }

    public class Validator_Bool : ACMSProperty_ValidatorBase
    {
        public Validator_Bool(string label, string description, bool required, bool defaultValue, bool readOnly)
            : base(label, description, required)
        {
        }

        public override string Check(string value)
        {
            return bool.TryParse(value, out _) ? null : $"'{value}' is neither true nor false.";
        }
    }
}
