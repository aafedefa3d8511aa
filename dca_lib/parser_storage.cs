/*
 * Holds two parallel lists, where index i of newTags names the value at index i of newValues.
 */
using System.Collections.Generic;

namespace dca_lib
{
    public class parser_storage
    {
        public List<String> newTags = new List<String>();
        public List<String> newValues = new List<String>();

        public parser_storage()
        {
            
        }

    }
}
