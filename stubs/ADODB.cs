/*
 * Stand-in for ADO's Recordset, Fields and Field, the records that the platform's configuration
 * objects hand out; COM's ADO is not on these machines. Only the members that the tools call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ADODB
{
    public class Field
    {
        public Field(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }

    public class Fields : IEnumerable
    {
        readonly List<Field> items;

        public Fields(IEnumerable<Field> items)
        {
            this.items = items.ToList();
        }

        public Field this[string name]
        {
            get
            {
                Field field = items.FirstOrDefault(f => f.Name == name);
                if (field == null)
                    throw new ArgumentException("Item cannot be found in the collection: " + name);
                return field;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class Recordset
    {
        public Recordset(Fields fields)
        {
            Fields = fields;
        }

        public Fields Fields { get; private set; }
    }
}
