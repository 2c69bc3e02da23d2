using BepInEx.Configuration;
using System;
using System.Reflection;
using System.Security;
using System.Security.Permissions;
using Unity.Netcode;

#pragma warning disable CS0618

namespace ZaldaNix.RealBackroomsPatch.NetcodePatcher {
    [AttributeUsage(AttributeTargets.Module)]
    class NetcodePatchedAssemblyAttribute : Attribute { }
}
