// Stand-in for the game (Assembly-CSharp.dll), not the game itself: only the members that the plugin, the other
// stand-ins and the host call, doing what their names say in one process. Methods that mods patch carry NoInlining.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath { Unknown, Gravity }

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public int health = 100;
        public ulong playerClientId;
        public ulong playerSteamId;
        public bool isPlayerDead;
        public EnemyAI inAnimationWithEnemy;
        public DeadBodyInfo deadBody;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public Vector3 oldPlayerPosition;
        public Transform thisPlayerBody;
        public StartOfRound playersManager;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];

        private void Awake() => thisPlayerBody = transform;

        /// <summary>
        /// Always true here; the game's version refuses death in some states, such as while the
        /// ship is in orbit.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AllowPlayerDeath() => true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 force = default)
        {
            if (isPlayerDead || !AllowPlayerDeath()) return;
            if (health - damageNumber <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
            else health -= damageNumber;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0)
        {
            if (isPlayerDead || !AllowPlayerDeath()) return;
            isPlayerDead = true;
            health = 0;
            if (spawnBody) SpawnDeadBody((int)playerClientId, bodyVelocity, (int)causeOfDeath, this, deathAnimation);
        }

        /// <summary>
        /// Only unlinks the items and empties the slots; unlike the game, nothing is dropped to the
        /// floor or synced.
        /// </summary>
        public void DropAllHeldItemsAndSync()
        {
            foreach (var item in ItemSlots.Where(item => item != null))
            {
                item.isHeld = false;
                item.playerHeldBy = null;
            }
            Array.Clear(ItemSlots);
        }

        public void TeleportPlayer(Vector3 pos) => transform.position = oldPlayerPosition = pos;

        /// <summary>The body is linked to the spawned ragdoll whose bodyID is this player, if there is one.</summary>
        public void SpawnDeadBody(int playerId, Vector3 bodyVelocity, int causeOfDeath, PlayerControllerB deadPlayerController,
            int deathAnimation = 0, Transform overridePosition = null)
        {
            var body = new GameObject("PlayerRagdoll").AddComponent<DeadBodyInfo>();
            body.causeOfDeath = (CauseOfDeath)causeOfDeath;
            body.spawnPosition = body.transform.position = (overridePosition ?? transform).position;
            body.grabBodyObject = FindObjectsOfType<RagdollGrabbableObject>()
                .LastOrDefault(ragdoll => ragdoll.NetworkObject.IsSpawned && ragdoll.bodyID.Value == playerId);
            deadPlayerController.deadBody = body;
        }

        // This process is the only client, so there is no one to sync with.
        public void SyncBodyPositionWithClients() { }
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts;
    public GameObject ragdollGrabbableObjectPrefab;
    public Transform propsContainer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => Instance = this;

    /// <summary>
    /// These are empty here, unlike the game's StartOfRound, which sets up the round in Start, so a
    /// patch on them runs with no round setup around it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public List<EnemyAI> SpawnedEnemies = new();

    private void Awake() => Instance = this;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }

    public Animator HUDAnimator;
    public bool hudHidden;

    private void Awake()
    {
        Instance = this;
        HUDAnimator = gameObject.AddComponent<Animator>();
    }

    public void HideHUD(bool hide) => hudHidden = hide;
}

public class EnemyType
{
    public string enemyName;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int thisEnemyIndex;
    public bool inSpecialAnimation;
    public PlayerControllerB inSpecialAnimationWithPlayer;

    // Lets the held player go.
    protected PlayerControllerB EndKillAnimation()
    {
        var player = inSpecialAnimationWithPlayer;
        if (player != null) player.inAnimationWithEnemy = null;
        inSpecialAnimationWithPlayer = null;
        inSpecialAnimation = false;
        return player;
    }
}

public class FlowermanAI : EnemyAI
{
    public DeadBodyInfo bodyBeingCarried;

    public void FinishKillAnimation(bool carryingBody = false)
    {
        var player = EndKillAnimation();
        if (carryingBody) bodyBeingCarried = player?.deadBody;
    }
}

public class MaskedPlayerEnemy : EnemyAI
{
    public void FinishKillAnimation(bool killedPlayer = false) => EndKillAnimation();
}

public class GrabbableObject : NetworkBehaviour
{
    public bool isHeld;
    public PlayerControllerB playerHeldBy;
    public bool isInShipRoom;
    public bool isInFactory;
    public bool isInElevator;

    /// <summary>
    /// Returns the item's own position and ignores startPosition; the game's version casts a ray
    /// down to find the floor.
    /// </summary>
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default) => transform.position;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
}

public class NoisemakerProp : GrabbableObject
{
    public AudioSource noiseAudio;

    private void Awake()
    {
        noiseAudio = gameObject.AddComponent<AudioSource>();
        noiseAudio.clip = AudioClip.Create("Noise", 8000, 1, 8000, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ItemActivate(bool used, bool buttonDown = true) => noiseAudio.Play();
}

public class RagdollGrabbableObject : GrabbableObject
{
    public NetworkVariable<int> bodyID;
}

public class DeadBodyInfo : MonoBehaviour
{
    public bool deactivated;
    public GrabbableObject grabBodyObject;
    public CauseOfDeath causeOfDeath;
    public Vector3 spawnPosition;
    public bool canBeGrabbedBackByPlayers;

    public void SetRagdollPositionSafely(Vector3 newPosition, bool disableSpecialEffects = false) =>
        transform.position = newPosition;
}

public class KillLocalPlayer : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillPlayer(PlayerControllerB playerWhoTriggered) =>
        playerWhoTriggered.KillPlayer(Vector3.zero, true, CauseOfDeath.Gravity);
}
