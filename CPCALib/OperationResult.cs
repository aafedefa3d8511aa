/*
 * Bundles a status with both reply shapes. The constructor creates both, so neither reply field is
 * null after construction.
 */
using System.Runtime.CompilerServices;

namespace CPCALib
{
    public class OperationResult
    {
        public int status;
        public OutParam outparam;
        public OutParamGetListElement outparam2;
        public OperationResult()
        {
            this.outparam = new OutParam();
            this.outparam2 = new OutParamGetListElement();
        }
    }
}
