// Stand-in for Lethal Company's data assets and small components: Item, EnemyType, SelectableLevel,
// TerminalNode, ScanNodeProperties, EntranceTeleport, EnemyAICollisionDetect, INoiseListener and enums.
using System.Collections.Generic;
using UnityEngine;

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipped }
public enum NavSizeLimit { NoLimit, MediumSpaces, SmallSpaces }
public enum EnemyWaterType { Normal, Amphibious, Aquatic }

public interface INoiseListener
{
    void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0);
}

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public Sprite itemIcon;
    public float weight = 1f;
    public bool itemSpawnsOnGround = true;
    public bool canBeGrabbedBeforeGameStart;
    public bool twoHanded;
    public bool requiresBattery = true;
    public bool automaticallySetUsingPower = true;
    public bool syncUseFunction, syncInteractLRFunction, holdButtonUse;
    public bool isScrap;
    public int creditsWorth;
    public Vector3 positionOffset, rotationOffset, restingRotation;
    public float verticalOffset;
    public AudioClip grabSFX, dropSFX;
    public string[] toolTips;
}

[System.Serializable]
public class MiscAnimation { public string AnimString; public float Priority; }

[System.Serializable]
public class EnemyBehaviourState { public string name; }

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool canDie = true, canBeStunned = true, canSeeThroughFog;
    public float stunTimeMultiplier = 1f;
    public AudioClip stunSFX, hitBodySFX;
    public AudioClip[] audioClips;
    public MiscAnimation[] miscAnimations;
    public float PowerLevel = 1f;
    public int DiversityPowerLevel, MaxCount = 1, spawnInGroupsOf = 1, numberSpawned, increasedChanceInterior = -1;
    public bool isOutsideEnemy, isDaytimeEnemy, useNumberSpawnedFalloff, spawningDisabled, requireNestObjectsToSpawn, spawnFromWeeds;
    public AnimationCurve probabilityCurve, numberSpawnedFalloff;
    public float normalizedTimeInDayToLeave = 1f, doorSpeedMultiplier = 1f;
    public NavSizeLimit SizeLimit;
    public EnemyWaterType WaterType;
}

[System.Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SelectableLevel : ScriptableObject
{
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText, isConfirmationNode;
    public int maxCharactersToType = 25, buyItemIndex = -1, itemCost;
}

public class TerminalKeyword : ScriptableObject { public string word; }

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, minRange, maxRange;
    public bool requiresLineOfSight = true;
}

public class EntranceTeleport : MonoBehaviour
{
    public bool isEntranceToBuilding;
}

/// <summary>What the game's weapons hit: they find it on the colliders in their swing.</summary>
public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, GameNetcodeStuff.PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

/// <summary>An enemy's hitbox on layer 19; a weapon's hit goes on to the enemy's HitEnemy.</summary>
public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;
    public bool alwaysAllowHitting, onlyCollideWhenGrounded;
    public bool Hit(int force, Vector3 hitDirection, GameNetcodeStuff.PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (mainScript == null || mainScript.isEnemyDead) return false;
        mainScript.HitEnemyOnLocalClient(force, hitDirection, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}
