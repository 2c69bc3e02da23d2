/*
 * Carries two actions across the network: spawning a player's dead body, and sending a player to
 * the backrooms. Each action has a ServerRpc that any client may call and a ClientRpc that the
 * server sends out. Each RPC method does two jobs. Called directly, it serializes its arguments
 * under a fixed id and sends them. Called from its static handler, which reads those arguments
 * back and sets the execution stage first, it checks the ids and hands off to Patches. A table
 * filled at load ties the handlers to their ids, and OnNetworkSpawn publishes the live component
 * through Instance.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace RealBackroomsPatch {
    // RpcCollection extends [NetworkBehaviour]
    public class RpcCollection : NetworkBehaviour {
        /// <summary>
        /// Replaced on each network spawn, so it points at the most recently spawned component; it
        /// stays null until one spawns, and callers must check it before sending.
        /// </summary>
        public static RpcCollection? Instance { get; private set; }

        /// <summary>
        /// Checks an index into the round's player scripts, where 0 up to Length - 1 passes. With
        /// four players, 3 is accepted while 4 or -1 is rejected, and a null array rejects every
        /// id.
        /// </summary>
        private static bool IsValidPlayerId(int playerId) {
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            return players != null && playerId >= 0 && playerId < players.Length;
        }

        /// <summary>
        /// -1 is the "no enemy" value and always passes; any other value must index SpawnedEnemies.
        /// With two spawned enemies, 0 and 1 pass while 2 and -2 fail, and the check uses this
        /// machine's own list.
        /// </summary>
        private static bool IsValidEnemyId(int enemyId) {
            return enemyId == -1 || (enemyId >= 0 && enemyId < RoundManager.Instance.SpawnedEnemies.Count);
        }

        /// <summary>
        /// Server-to-client message for spawning a body. enemyId is an index into SpawnedEnemies or
        /// -1 for none, and the local IsServer flag is passed on to Patches.SpawnDeadBody.
        /// </summary>
        [ClientRpc]
        public void SpawnDeadBodyClientRpc(int playerId, Vector3 bodyVelocity, CauseOfDeath causeOfDeath, int deathAnimation, int enemyId) {
            NetworkManager networkManager = base.NetworkManager;
            // Checking if we're actually playing, kinda sanity check
            if (networkManager == null || !networkManager.IsListening) {
                return;
            }
            // Send branch: entered when a server or host calls the method directly rather than
            // through the handler. It writes the arguments in the exact order the client handler
            // reads them, and reordering either side corrupts every field after the change.
            if (__rpc_exec_stage != __RpcExecStage.Client && (networkManager.IsServer || networkManager.IsHost)) {
                // This id must equal the one registered for __rpc_handler_939238916 in
                // InitializeRPCS_RpcCollection, or receivers won't dispatch to that handler.
                FastBufferWriter bufferWriter = __beginSendClientRpc(939238916u, default(ClientRpcParams), RpcDelivery.Reliable);
                // Ints are bit-packed, so the matching handler has to read them back with
                // ReadValueBitPacked rather than a plain read.
                BytePacker.WriteValueBitPacked(bufferWriter, playerId);
                bufferWriter.WriteValueSafe(in bodyVelocity);
                bufferWriter.WriteValueSafe<CauseOfDeath>(in causeOfDeath, default(FastBufferWriter.ForEnums));
                BytePacker.WriteValueBitPacked(bufferWriter, deathAnimation);
                BytePacker.WriteValueBitPacked(bufferWriter, enemyId);
                __endSendClientRpc(ref bufferWriter, 939238916u, default(ClientRpcParams), RpcDelivery.Reliable);
            }
            // Note: This doesn't run, if we're the host
            if (__rpc_exec_stage == __RpcExecStage.Client && (networkManager.IsClient || networkManager.IsHost)) {
                Plugin.InfoLog("Spawn dead body ClientRpc!");
                // Ids are checked against this machine's lists before indexing, so a bad or stale
                // id is logged and dropped instead of throwing on the array or list access below.
                if (!IsValidPlayerId(playerId) || !IsValidEnemyId(enemyId)) {
                    Plugin.ErrorLog("Invalid player or enemy id in SpawnDeadBodyClientRpc!");
                    return;
                }
                PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerId];
                // -1 maps to a null enemy, matching the value that IsValidEnemyId lets through.
                EnemyAI enemy = (enemyId == -1) ? null : RoundManager.Instance.SpawnedEnemies[enemyId];
                Patches.SpawnDeadBody(player, bodyVelocity, causeOfDeath, deathAnimation, enemy, IsServer);
            }
        }

        /// <summary>
        /// RequireOwnership = false lets any client invoke this, not only the owner of the handler
        /// object; the id arguments follow the same rules as in the ClientRpc.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void SpawnDeadBodyServerRpc(int playerId, Vector3 bodyVelocity, CauseOfDeath causeOfDeath, int deathAnimation, int enemyId) {
            NetworkManager networkManager = base.NetworkManager;
            // Checking if we're actually playing, kinda sanity check
            if (networkManager == null || !networkManager.IsListening) {
                return;
            }
            // Send branch for a client or host calling directly; the fields are written in the
            // order __rpc_handler_674565487 reads them.
            if (__rpc_exec_stage != __RpcExecStage.Server && (networkManager.IsClient || networkManager.IsHost)) {
                FastBufferWriter bufferWriter = __beginSendServerRpc(674565487u, default(ServerRpcParams), RpcDelivery.Reliable);
                BytePacker.WriteValueBitPacked(bufferWriter, playerId);
                bufferWriter.WriteValueSafe(in bodyVelocity);
                bufferWriter.WriteValueSafe<CauseOfDeath>(in causeOfDeath, default(FastBufferWriter.ForEnums));
                BytePacker.WriteValueBitPacked(bufferWriter, deathAnimation);
                BytePacker.WriteValueBitPacked(bufferWriter, enemyId);
                __endSendServerRpc(ref bufferWriter, 674565487u, default(ServerRpcParams), RpcDelivery.Reliable);
            }
            // Note: This runs, if we're the host.
            if (__rpc_exec_stage == __RpcExecStage.Server && (networkManager.IsServer || networkManager.IsHost)) {
                Plugin.InfoLog("Spawn body ServerRpc!");
                if (!IsValidPlayerId(playerId) || !IsValidEnemyId(enemyId)) {
                    Plugin.ErrorLog("Invalid player or enemy id in SpawnDeadBodyServerRpc!");
                    return;
                }
                PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerId];
                EnemyAI enemy = (enemyId == -1) ? null : RoundManager.Instance.SpawnedEnemies[enemyId];
                // A dedicated server (server but not host) spawns the body itself and sends no
                // ClientRpc in this branch. A host instead passes the same arguments to
                // SpawnDeadBodyClientRpc. That call is made from inside the Server execution
                // stage, so the ClientRpc sees a stage other than Client and takes its send
                // branch.
                if(IsServer && !IsHost) {
                    Plugin.InfoLog("Server spawning DeadBody!");
                    // If we're just the "server", spawn the corpse here.
                    Patches.SpawnDeadBody(player, bodyVelocity, causeOfDeath, deathAnimation, enemy, IsServer);
                } else {
                    // We're the host, better call the ClientRpc clientside
                    SpawnDeadBodyClientRpc(playerId, bodyVelocity, causeOfDeath, deathAnimation, enemyId);
                }
            }
        }

        /// <summary>
        /// Tells clients to move a player to the backrooms, optionally with a body. The defaults
        /// let a caller pass only playerId.
        /// </summary>
        [ClientRpc]
        public void TeleportPlayerToBackroomsClientRpc(int playerId, bool spawnBody = false, Vector3 bodyVelocity = default, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool lethalDamage = true, bool negativeDamage = false, bool annoying = false) {
            NetworkManager networkManager = base.NetworkManager;
            // Checking if we're actually playing, kinda sanity check
            if (networkManager == null || !networkManager.IsListening) {
                return;
            }
            // Serializes eight fields in a fixed order that __rpc_handler_3246742526 mirrors. The
            // bools go through ForPrimitives and the enum through ForEnums, and the reader must
            // use the same variants.
            if (__rpc_exec_stage != __RpcExecStage.Client && (networkManager.IsServer || networkManager.IsHost)) {
                FastBufferWriter bufferWriter = __beginSendClientRpc(3246742526u, default(ClientRpcParams), RpcDelivery.Reliable);
                BytePacker.WriteValueBitPacked(bufferWriter, playerId);
                bufferWriter.WriteValueSafe(in spawnBody, default(FastBufferWriter.ForPrimitives));
                bufferWriter.WriteValueSafe(in bodyVelocity);
                bufferWriter.WriteValueSafe<CauseOfDeath>(in causeOfDeath, default(FastBufferWriter.ForEnums));
                BytePacker.WriteValueBitPacked(bufferWriter, deathAnimation);
                bufferWriter.WriteValueSafe(in lethalDamage, default(FastBufferWriter.ForPrimitives));
                bufferWriter.WriteValueSafe(in negativeDamage, default(FastBufferWriter.ForPrimitives));
                bufferWriter.WriteValueSafe(in annoying, default(FastBufferWriter.ForPrimitives));
                __endSendClientRpc(ref bufferWriter, 3246742526u, default(ClientRpcParams), RpcDelivery.Reliable);
            }
            // Note: This doesn't run, if we're the host
            if (__rpc_exec_stage == __RpcExecStage.Client && (networkManager.IsClient || networkManager.IsHost)) {
                Plugin.InfoLog("Teleport Player ClientRcp!");
                // Only the player id is checked here, since no enemy takes part in this RPC.
                if (!IsValidPlayerId(playerId)) {
                    Plugin.ErrorLog("Invalid player id in TeleportPlayerToBackroomsClientRpc!");
                    return;
                }
                PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerId];
                Patches.TeleportPlayerToBackrooms(player, spawnBody, bodyVelocity, causeOfDeath, deathAnimation, lethalDamage, annoying);
            }
        }

        /// <summary>
        /// Entry point any client can call to request a teleport. The server checks the player id,
        /// applies the teleport itself when it is a dedicated server, and in both cases passes the
        /// request on to clients.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void TeleportPlayerToBackroomsServerRpc(int playerId, bool spawnBody = false, Vector3 bodyVelocity = default, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool lethalDamage = true, bool negativeDamage = false, bool annoying = false) {
            NetworkManager networkManager = base.NetworkManager;
            // Checking if we're actually playing, kinda sanity check
            if (networkManager == null || !networkManager.IsListening) {
                return;
            }
            // Send branch; the field order must match __rpc_handler_1135357512 exactly.
            if (__rpc_exec_stage != __RpcExecStage.Server && (networkManager.IsClient || networkManager.IsHost)) {
                FastBufferWriter bufferWriter = __beginSendServerRpc(1135357512u, default(ServerRpcParams), RpcDelivery.Reliable);
                BytePacker.WriteValueBitPacked(bufferWriter, playerId);
                bufferWriter.WriteValueSafe(in spawnBody, default(FastBufferWriter.ForPrimitives));
                bufferWriter.WriteValueSafe(in bodyVelocity);
                bufferWriter.WriteValueSafe<CauseOfDeath>(in causeOfDeath, default(FastBufferWriter.ForEnums));
                BytePacker.WriteValueBitPacked(bufferWriter, deathAnimation);
                bufferWriter.WriteValueSafe(in lethalDamage, default(FastBufferWriter.ForPrimitives));
                bufferWriter.WriteValueSafe(in negativeDamage, default(FastBufferWriter.ForPrimitives));
                bufferWriter.WriteValueSafe(in annoying, default(FastBufferWriter.ForPrimitives));
                __endSendServerRpc(ref bufferWriter, 1135357512u, default(ServerRpcParams), RpcDelivery.Reliable);
            }
            // Note: This runs, if we're the host.
            if (__rpc_exec_stage == __RpcExecStage.Server && (networkManager.IsServer || networkManager.IsHost)) {
                Plugin.InfoLog("Teleport Player ServerRcp!");
                if (!IsValidPlayerId(playerId)) {
                    Plugin.ErrorLog("Invalid player id in TeleportPlayerToBackroomsServerRpc!");
                    return;
                }
                PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerId];
                // The ClientRpc's execute branch requires IsClient or IsHost, which a dedicated
                // server doesn't satisfy, so the teleport is applied here instead. A host skips
                // this block and relies on the ClientRpc call below.
                if(IsServer && !IsHost) {
                    Plugin.InfoLog("Server but not host Teleport!");
                    // If we're just the "server", teleport the player here.
                    Patches.TeleportPlayerToBackrooms(player, spawnBody, bodyVelocity, causeOfDeath, deathAnimation, lethalDamage, annoying);
                }
                // Called from inside the Server stage, the ClientRpc sees a stage other than
                // Client and so takes its send branch, sending the request out to clients.
                TeleportPlayerToBackroomsClientRpc(playerId, spawnBody, bodyVelocity, causeOfDeath, deathAnimation, lethalDamage, negativeDamage, annoying);
            }
        }

        // OnNetworkSpawn [NetworkBehaviour]
        public override void OnNetworkSpawn() {
            Plugin.InfoLog("RpcCollection network spawned!");
            // Without the singleton there's no way to tell host from client, so Instance is left
            // unchanged.
            if (NetworkManager.Singleton == null) {
                Plugin.ErrorLog("NetworkManager.Singleton couldn't be found?!");
                return;
            }
            // On a host or server, the NetworkObject of any instance published earlier is
            // despawned before this one takes its place, so only the newest handler stays spawned;
            // clients simply overwrite Instance.
            if (NetworkManager.Singleton.IsHost || NetworkManager.Singleton.IsServer) {
                if(Instance != null) {
                    if(Instance.gameObject != null) {
                        Instance.gameObject.GetComponent<NetworkObject>().Despawn();
                    }
                }
            }
            // Reached on every side once the singleton exists, so RPC callers reach the most
            // recently spawned component.
            Instance = this;
        }

        // Networking Magic, Don't touch (lol)
        protected override void __initializeVariables() {
            // Keeps the base NetworkBehaviour setup; this type declares no network variables of
            // its own.
            base.__initializeVariables();
        }

        // Networking Magic, Definitely don't touch
        #pragma warning disable 0109
        [RuntimeInitializeOnLoadMethod]
        internal static void InitializeRPCS_RpcCollection() {
            // Runs at load through RuntimeInitializeOnLoadMethod and maps each id to its static
            // handler. Each id here must equal the one passed to __beginSend and __endSend in the
            // matching RPC method.
            NetworkManager.__rpc_func_table.Add(939238916u, __rpc_handler_939238916);
            NetworkManager.__rpc_func_table.Add(674565487u, __rpc_handler_674565487);
            NetworkManager.__rpc_func_table.Add(3246742526u, __rpc_handler_3246742526);
            NetworkManager.__rpc_func_table.Add(1135357512u, __rpc_handler_1135357512);
        }
        #pragma warning restore 0109

        /// <summary>
        /// Client-side receiver for the body message. It reads the five fields in write order, then
        /// calls the RPC method with the stage set to Client so that it executes instead of sending
        /// again.
        /// </summary>
        private static void __rpc_handler_939238916(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) {
            NetworkManager networkManager = target.NetworkManager;
            if ((object)networkManager == null || !networkManager.IsListening) {
                return;
            }
            ByteUnpacker.ReadValueBitPacked(reader, out int playerId);
            reader.ReadValueSafe(out Vector3 bodyVelocity);
            reader.ReadValueSafe<CauseOfDeath>(out var causeOfDeath, default(FastBufferWriter.ForEnums));
            ByteUnpacker.ReadValueBitPacked(reader, out int deathAnimation);
            ByteUnpacker.ReadValueBitPacked(reader, out int enemyId);
            target.__rpc_exec_stage = __RpcExecStage.Client;
            ((RpcCollection)target).SpawnDeadBodyClientRpc(playerId, bodyVelocity, causeOfDeath, deathAnimation, enemyId);
            // The stage goes back to None so that a later direct call on this object sends again
            // rather than executing locally.
            target.__rpc_exec_stage = __RpcExecStage.None;
        }

        /// <summary>
        /// Server-side receiver for the body request; the same read order and stage handling apply,
        /// with the stage set to Server.
        /// </summary>
        private static void __rpc_handler_674565487(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) {
            NetworkManager networkManager = target.NetworkManager;
            if ((object)networkManager == null || !networkManager.IsListening) {
                return;
            }
            ByteUnpacker.ReadValueBitPacked(reader, out int playerId);
            reader.ReadValueSafe(out Vector3 bodyVelocity);
            reader.ReadValueSafe<CauseOfDeath>(out var causeOfDeath, default(FastBufferWriter.ForEnums));
            ByteUnpacker.ReadValueBitPacked(reader, out int deathAnimation);
            ByteUnpacker.ReadValueBitPacked(reader, out int enemyId);
            target.__rpc_exec_stage = __RpcExecStage.Server;
            ((RpcCollection)target).SpawnDeadBodyServerRpc(playerId, bodyVelocity, causeOfDeath, deathAnimation, enemyId);
            target.__rpc_exec_stage = __RpcExecStage.None;
        }

        /// <summary>
        /// Client-side receiver for the teleport message; all eight fields are read, in the order
        /// the ClientRpc writes them.
        /// </summary>
        private static void __rpc_handler_3246742526(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) {
            NetworkManager networkManager = target.NetworkManager;
            if ((object)networkManager == null || !networkManager.IsListening) {
                return;
            }
            ByteUnpacker.ReadValueBitPacked(reader, out int playerId);
            reader.ReadValueSafe(out bool spawnBody, default(FastBufferWriter.ForPrimitives));
            reader.ReadValueSafe(out Vector3 bodyVelocity);
            reader.ReadValueSafe<CauseOfDeath>(out var causeOfDeath, default(FastBufferWriter.ForEnums));
            ByteUnpacker.ReadValueBitPacked(reader, out int deathAnimation);
            reader.ReadValueSafe(out bool lethalDamage, default(FastBufferWriter.ForPrimitives));
            reader.ReadValueSafe(out bool negativeDamage, default(FastBufferWriter.ForPrimitives));
            reader.ReadValueSafe(out bool annoying, default(FastBufferWriter.ForPrimitives));
            target.__rpc_exec_stage = __RpcExecStage.Client;
            ((RpcCollection)target).TeleportPlayerToBackroomsClientRpc(playerId, spawnBody, bodyVelocity, causeOfDeath, deathAnimation, lethalDamage, negativeDamage, annoying);
            target.__rpc_exec_stage = __RpcExecStage.None;
        }

        /// <summary>
        /// Server-side receiver for the teleport request; the stage is set to Server so that
        /// TeleportPlayerToBackroomsServerRpc runs its execute branch.
        /// </summary>
        private static void __rpc_handler_1135357512(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) {
            NetworkManager networkManager = target.NetworkManager;
            if ((object)networkManager == null || !networkManager.IsListening) {
                return;
            }
            ByteUnpacker.ReadValueBitPacked(reader, out int playerId);
            reader.ReadValueSafe(out bool spawnBody, default(FastBufferWriter.ForPrimitives));
            reader.ReadValueSafe(out Vector3 bodyVelocity);
            reader.ReadValueSafe<CauseOfDeath>(out var causeOfDeath, default(FastBufferWriter.ForEnums));
            ByteUnpacker.ReadValueBitPacked(reader, out int deathAnimation);
            reader.ReadValueSafe(out bool lethalDamage, default(FastBufferWriter.ForPrimitives));
            reader.ReadValueSafe(out bool negativeDamage, default(FastBufferWriter.ForPrimitives));
            reader.ReadValueSafe(out bool annoying, default(FastBufferWriter.ForPrimitives));
            target.__rpc_exec_stage = __RpcExecStage.Server;
            ((RpcCollection)target).TeleportPlayerToBackroomsServerRpc(playerId, spawnBody, bodyVelocity, causeOfDeath, deathAnimation, lethalDamage, negativeDamage, annoying);
            target.__rpc_exec_stage = __RpcExecStage.None;
        }

        /// <summary>
        /// The type name this behaviour reports to its NetworkBehaviour base.
        /// </summary>
        protected internal override string __getTypeName() {
            return "RpcCollection";
        }
    }
}
