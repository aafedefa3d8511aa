/*
 * Pairs an id with a value, both held as long. The parameterless constructor leaves both at 0.
 */
using System.Runtime.CompilerServices;

namespace CPCALib
{
    public class PPIdUlong
    {
        public long id;
        public long value;
        public PPIdUlong(long id, long value)
        {
            this.id = id;
            this.value = value;
        }
        public PPIdUlong()
        {
        }
    }
}
