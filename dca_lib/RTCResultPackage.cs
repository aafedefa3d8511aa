/*
 * Declares an empty internal class with only a parameterless constructor.
 */
namespace dca_lib
{
    internal class RTCResultPackage
    {
        public RTCResultPackage()
        {

        }
    }
}
