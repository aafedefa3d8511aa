/*
 * Lists IPP request operations; getting printer attributes is the only one.
 */
namespace Client
{
    public enum IppRequestMethod
    {
        GET_PRINTER_ATTRIBUTES
    }
}
