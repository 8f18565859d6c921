// Stand-in for the game's own classes (global namespace) that the plug-in calls. They hold the
// fields the plug-in reads and record what it asks: damage lowers health, invincibility, freeze,
// chase, vision, investigate and camera calls are kept, teleports move, the item-info text is
// kept, input answers what the host says is pressed. The explosion hurts enemies and the local
// player within its size. No other game logic.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
}

public class Value : ScriptableObject
{
    public float valueMin, valueMax;
}

public class PrefabRef
{
    public GameObject Prefab;
}

public class Item : ScriptableObject
{
    public string itemName;
    public string itemNameLocalized;
    public SemiFunc.itemType itemType;
    public Value value;
    public PrefabRef prefab;
    public int maxAmount = 1, maxAmountInShop = 1;
    public bool maxPurchase, disabled;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public Sprite icon;
}

public class ItemToggle : MonoBehaviour
{
    /// <summary>Flipped by each [E] press of the holder.</summary>
    public bool toggleState;
}

public class ItemGrenade : MonoBehaviour { }

public class ItemEquippable : MonoBehaviour
{
    public bool isEquipped;
    public bool IsEquipped() => isEquipped;
}

public class RoomVolumeCheck : MonoBehaviour
{
    public bool inTruck;
}

public class PhysGrabObjectCollider : MonoBehaviour { }

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed, grabbedLocal;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public Rigidbody rb;
    public RoomVolumeCheck roomVolumeCheck;
    public float zeroGravityTimer, grabDisableTimer, grabVerticalPosition, torqueStrength, angularDrag;

    void Awake()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (roomVolumeCheck == null) roomVolumeCheck = GetComponent<RoomVolumeCheck>();
    }

    // A held object is carried, not left to the engine; the zero-gravity override counts down.
    void FixedUpdate()
    {
        zeroGravityTimer -= Time.fixedDeltaTime;
        // Here a held object turns kinematic and stays where it is put. In the game a held object
        // stays dynamic and is pulled by forces.
        if (rb != null) { rb.useGravity = zeroGravityTimer <= 0f; rb.isKinematic = grabbed; }
    }

    /// <summary>The holder's grab: the object turns with the holder's view, by the given turns.</summary>
    public void TurnXYZ(Quaternion x, Quaternion y, Quaternion z)
    {
        Camera cam = SemiFunc.MainCamera();
        // The rotation is set at once here rather than reached by torque as in the game.
        if (grabbed && cam != null) transform.rotation = cam.transform.rotation * x * y * z;
    }
    public void OverrideZeroGravity(float time) { zeroGravityTimer = time; if (rb != null) rb.useGravity = false; }
    public void OverrideGrabDisable(float time) { grabDisableTimer = time; grabbed = grabbedLocal = false; playerGrabbing.Clear(); }
    public void OverrideGrabVerticalPosition(float pos) => grabVerticalPosition = pos;
    public void OverrideTorqueStrength(float strength, float time = 0.1f) => torqueStrength = strength;
    public void OverrideTorqueStrengthX(float strength, float time = 0.1f) => torqueStrength = strength;
    public void OverrideAngularDrag(float drag, float time = 0.1f) => angularDrag = drag;
    public void DestroyPhysGrabObject() => Destroy(gameObject);
    public void Teleport(Vector3 pos, Quaternion rot)
    {
        transform.position = pos;
        transform.rotation = rot;
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    /// <summary>Breaks the object it sits on.</summary>
    public void DestroyObject(bool effects = true, bool addToDollarHaul = true) => Destroy(gameObject);
}

public class ValuableObject : MonoBehaviour { }

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public PlayerAvatar playerAvatar;
    public float grabDistance = 1.5f;
    public void OverrideGrabDistance(float dist) => grabDistance = dist;
}

public class ParticlePrefabExplosion : MonoBehaviour
{
    public float size, forceMultiplier;
    public int damage, enemyDamage;
}

public class ParticleScriptExplosion : MonoBehaviour
{
    /// <summary>
    /// The game's explosion: enemies within size metres lose enemyDamage and the local player
    /// within size loses damage. Returns the explosion's effect object.
    /// </summary>
    public ParticlePrefabExplosion Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMulti = 1f,
        bool hitable = false, bool ignoreCrouch = false, float shakeMultiplier = 1f, float invincibleTime = 0f, bool spawnImpact = false)
    {
        var go = new GameObject("Explosion");
        go.transform.position = position;
        var e = go.AddComponent<ParticlePrefabExplosion>();
        e.size = size; e.damage = damage; e.enemyDamage = enemyDamage; e.forceMultiplier = forceMulti;
        go.AddComponent<ParticleSystem>();
        Destroy(go, 3f);
        var ed = EnemyDirector.instance;
        if (enemyDamage > 0 && ed != null)
            foreach (var ep in ed.enemiesSpawned.ToArray())
            {
                if (ep == null) continue;
                var health = ep.GetComponentInChildren<EnemyHealth>(true);
                var anchor = ep.GetComponentInChildren<EnemyRigidbody>() is EnemyRigidbody r ? r.transform : ep.transform;
                if (health != null && Vector3.Distance(anchor.position, position) <= size)
                    health.Hurt(enemyDamage, (anchor.position - position).normalized);
            }
        var pa = SemiFunc.PlayerAvatarLocal();
        if (damage > 0 && pa != null && pa.playerHealth != null && SemiFunc.PlayerLocalDistance(position) <= size)
            pa.playerHealth.Hurt(damage, false);
        return e;
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100, maxHealth = 100;
    public float invincibleUntil = -1f;
    public void InvincibleSet(float time) => invincibleUntil = Mathf.Max(invincibleUntil, Time.time + time);
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        if (damage <= 0 || Time.time < invincibleUntil) return;
        health = Mathf.Max(0, health - damage);
    }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public GameObject meshParent;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public string steamID = "";
    public PlayerHealth playerHealth;
    public Transform playerTransform;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public float enemyInvestigateDisabledUntil = -1f;
    public void OverrideDisableEnemyInvestigate(float time) => enemyInvestigateDisabledUntil = Time.time + time;
}

public class PlayerTumble : MonoBehaviour { }

public class PlayerCollisionController : MonoBehaviour
{
    public bool Grounded;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Rigidbody rb;
    public Collider col;
    public PlayerCollisionController CollisionController;
    public float MoveSpeed = 3f, SprintSpeed = 5f;
    public float antiGravityTimer, featherTimer;
    public Vector3 moveForceDirection;
    public float moveForceSpeed, moveForceTime;
    public void AntiGravity(float time) => antiGravityTimer = time;
    public void Feather(float time) => featherTimer = time;
    public void MoveForce(Vector3 direction, float speed, float time)
    {
        moveForceDirection = direction; moveForceSpeed = speed; moveForceTime = time;
    }
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName = "";
}

public class EnemyRigidbody : MonoBehaviour { }

public class EnemyHealth : MonoBehaviour
{
    public int health = 100, healthCurrent = 100;
    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (damage <= 0) return;
        healthCurrent = Mathf.Max(0, healthCurrent - damage);
    }
}

public class EnemyVision : MonoBehaviour
{
    public float disabledUntil = -1f;
    public void DisableVision(float time) => disabledUntil = Time.time + time;
}

public class Enemy : MonoBehaviour
{
    public PlayerAvatar TargetPlayerAvatar;
    public float frozenUntil = -1f, chaseDisabledUntil = -1f;
    public int teleports;
    public void Freeze(float time) => frozenUntil = Time.time + time;
    public void DisableChase(float time) => chaseDisabledUntil = Time.time + time;

    /// <summary>Moves the enemy so that its body (its rigidbody, else itself) stands at pos.</summary>
    public void EnemyTeleported(Vector3 pos)
    {
        teleports++;
        var ep = GetComponentInParent<EnemyParent>();
        Transform body = ep != null && ep.GetComponentInChildren<EnemyRigidbody>() is EnemyRigidbody r ? r.transform : transform;
        (ep != null ? ep.transform : transform).position += pos - body.position;
    }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public List<string> debugNoVision = new List<string>();
    /// <summary>Points the enemies were sent to investigate, with their range.</summary>
    public List<(Vector3 point, float range)> investigations = new List<(Vector3, float)>();
}

public class CameraShake : MonoBehaviour
{
    public int shakes;
    public float strongest;
    public void Shake(float strength, float time) { shakes++; strongest = Mathf.Max(strongest, strength); }
    /// <summary>
    /// The distances are ignored here, so any distance gives full strength, whereas in the game the
    /// shake fades between distanceMin and distanceMax.
    /// </summary>
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time) => Shake(strength, time);
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public Camera MainCamera;
    public CameraShake CameraShake, CameraImpact;
}

public class ItemInfoExtraUI : MonoBehaviour
{
    public static ItemInfoExtraUI instance;
    public string text = "";
    public Color color;
    public void ItemInfoText(string message, Color c) { text = message; color = c; }
}

public class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;
    /// <summary>The overrides asked for, by name.</summary>
    public List<string> overrides = new List<string>();
    public void SaturationOverride(float amount, float speedIn, float speedOut, float time, GameObject obj, int priority = 0) => overrides.Add("Saturation");
    public void ContrastOverride(float amount, float speedIn, float speedOut, float time, GameObject obj, int priority = 0) => overrides.Add("Contrast");
    public void VignetteOverride(Color c, float intensity, float smoothness, float speedIn, float speedOut, float time, GameObject obj, int priority = 0) => overrides.Add("Vignette");
    public void GrainIntensityOverride(float amount, float speedIn, float speedOut, float time, GameObject obj) => overrides.Add("Grain");
}

public enum InputKey { Jump, Crouch, Sprint, Interact, Grab, Rotate }

public static class SemiFunc
{
    public enum itemType { item_upgrade, player_upgrade, cart, flashlight, melee, healthPack, drone, orb, power_crystal, grenade, mine, gun, pocket_cart, tracker }

    /// <summary>Whether the current level is the shop; the host sets it.</summary>
    public static bool inShop;

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static bool RunIsShop() => inShop;

    public static Camera MainCamera() => GameDirector.instance != null && GameDirector.instance.MainCamera != null ? GameDirector.instance.MainCamera : Camera.main;
    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;
    public static List<PlayerAvatar> PlayerGetAll() => Object.FindObjectsOfType<PlayerAvatar>().ToList();
    public static string PlayerGetSteamID(PlayerAvatar pa) => pa != null ? pa.steamID : null;
    public static Transform PlayerGetFaceEyeTransform(PlayerAvatar pa) => pa != null ? pa.transform : null;
    public static float PlayerLocalDistance(Vector3 pos)
    {
        var pa = PlayerAvatarLocal();
        if (pa == null) return 999f;
        return Vector3.Distance(pa.playerTransform != null ? pa.playerTransform.position : pa.transform.position, pos);
    }
    public static int PhotonViewIDPlayerAvatarLocal()
    {
        var pa = PlayerAvatarLocal();
        var pv = pa != null ? pa.GetComponent<PhotonView>() : null;
        return pv != null ? pv.ViewID : -1;
    }
    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int id)
    {
        var pv = PhotonView.Find(id);
        return pv != null ? pv.GetComponent<PlayerAvatar>() : null;
    }

    public static void EnemyInvestigate(Vector3 position, float range, bool pathfindOnly = false)
    {
        if (EnemyDirector.instance != null) EnemyDirector.instance.investigations.Add((position, range));
    }

    public static LayerMask LayerMaskGetShouldHits() => LayerMask.GetMask("Default", "PhysGrabObject", "StaticGrabObject", "Enemy", "Player");
    public static LayerMask LayerMaskGetPhysGrabObject() => LayerMask.GetMask("PhysGrabObject");

    public static void CameraShake(float strength, float time) { if (GameDirector.instance != null && GameDirector.instance.CameraShake != null) GameDirector.instance.CameraShake.Shake(strength, time); }
    public static void CameraShakeImpact(float strength, float time) { if (GameDirector.instance != null && GameDirector.instance.CameraImpact != null) GameDirector.instance.CameraImpact.Shake(strength, time); }
    public static void CameraShakeDistance(Vector3 pos, float strength, float time, float distMin, float distMax) => CameraShake(strength, time);
    public static void CameraShakeImpactDistance(Vector3 pos, float strength, float time, float distMin, float distMax) => CameraShakeImpact(strength, time);

    // The input device: the host says which keys went down this frame, which are held and where
    // the stick points; nothing by default.
    public static HashSet<InputKey> keysDown = new HashSet<InputKey>(), keysHeld = new HashSet<InputKey>();
    public static Vector2 movement;
    public static bool InputDown(InputKey key) => keysDown.Contains(key);
    public static bool InputHold(InputKey key) => keysHeld.Contains(key);
    public static float InputMovementX() => movement.x;
    public static float InputMovementY() => movement.y;
}
