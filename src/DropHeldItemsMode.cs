/*
 * Lists five held-item drop modes as data-contract enum values, so serializers that honor data
 * contracts write them by member name.
 */
using System.Runtime.Serialization;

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
