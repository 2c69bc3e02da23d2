/*
 * Declares an empty attribute that can only mark a module.
 */
using System;

namespace ZaldaNix.RealBackroomsPatch.NetcodePatcher {
    [AttributeUsage(AttributeTargets.Module)]
    class NetcodePatchedAssemblyAttribute : Attribute { }
}
