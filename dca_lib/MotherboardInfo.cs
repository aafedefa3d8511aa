/*
 * Declares an empty public class with only a parameterless constructor.
 */
namespace dca_lib
{
    public class MotherboardInfo
    {
        public MotherboardInfo()
        {

        }
    }
}
