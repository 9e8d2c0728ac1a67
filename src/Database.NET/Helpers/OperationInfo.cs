/*
 * Holds one filter: comparison type, field name and value, or nested SubOperations for an Or
 * group.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Database.NET.Helpers
{
    internal struct OperationInfo
    {
        public OperationType Type { get; set; }
        public string FieldName { get; set; }
        public object Value { get; set; }
        public List<OperationInfo> SubOperations { get; set; }
        public PropertyInfo PropertyInfo { get; set; }        
    }
}
