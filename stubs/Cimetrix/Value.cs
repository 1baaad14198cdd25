// Stand-in for the Cimetrix host (CIMControlFramework): the values carried by requests and data variables.
using System.Collections.Generic;

namespace Cimetrix.Value
{
    public abstract class CxValue
    {
        public abstract object GetValue();
    }

    public class AValue : CxValue
    {
        public AValue(string value) { Value = value; }

        public string Value { get; }

        public override object GetValue() => Value;
    }

    public class LValue : CxValue
    {
        public LValue(List<CxValue> value) { Value = value; }

        public List<CxValue> Value { get; }

        public override object GetValue() => Value;
    }
}
