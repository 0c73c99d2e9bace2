/*
 * Models a report parameter for a client: its name, data type, prompt, visibility, null and
 * multivalue flags, current value, allowed values and the names of the parameters it depends on.
 */
namespace ReportingSSRS.WebServiceModels.Common
{
    public enum EnumRSParameterType : int
    {
        BOOLEAN = 0,
        DATETIME = 1,
        INTEGER = 2,
        FLOAT = 3,
        STRING = 4
    }

    public class RSValidValues
    {
        public string Text { get; set; }
        // set value field as string as value can be x values, with different datatypes
        public string Value { get; set; }
    }

    public class RSParameter
    {
        public string Name { get; set; }
        public EnumRSParameterType ParameterType { get; set; }
        public string Prompt { get; set; }
        public bool Hidden { get; set; }
        public bool CanBeNullOrBlank { get; set; }
        public bool Multivalue { get; set; }
        public string Value { get; set; }
        public RSValidValues[] ValidValues { get; set; }
        public string[] Dependencies { get; set; }
        public bool QueryParameter { get; set; }
    }
}
