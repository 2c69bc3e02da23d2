using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Unity.Netcode;
using UnityEngine;

namespace RealBackroomsPatch {
    [DataContract]
    public enum DropHeldItemsMode {
        [EnumMember]
        DropNothing,
        [EnumMember]
        DropAll,
        [EnumMember]
        DropAllOnDeath,
        [EnumMember]
        DropAllOnAnnoying,
        [EnumMember]
        DropAllOnAnnoyingAndDeath
    }
}
