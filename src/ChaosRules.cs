/*
 * Holds the host-side rules for a chaos mod: sight tests, timed attack state machines for
 * creatures, filters that drop stale or duplicate network messages, and moving scrap into and out
 * of an enemy's grip. Creature classes are advanced by repeated Tick calls that carry the current
 * time, and the caller reads Phase and calls TryBite during a lunge. The sequence classes keep
 * per-key high-water marks, so replays and out-of-order numbers are refused. Natural spawns must
 * be configured before any kind is prepared and registered, because registration reads the bound
 * entries.
 */
using BepInEx.Configuration; using GameNetcodeStuff;
using System; using System.Collections.Generic;
using UnityEngine;
namespace VideoChaos;
internal static class CombatSight {
 /// <summary>
 /// Fails closed: any non-finite vector, a reach that is not positive, or a minimumDot outside
 /// -1..1 returns false. The target must lie more than 0.001 and at most reach away, and inside the
 /// cone set by minimumDot (0.5 allows about 60 degrees off forward). Any collider on mask along
 /// the segment, triggers ignored, then blocks sight.
 /// </summary>
 internal static bool Visible(PhysicsScene scene,Vector3 origin,Vector3 forward,Vector3 point,float reach,float minimumDot,int mask) {
  if(!Finite(origin)||!Finite(forward)||!Finite(point)||float.IsNaN(reach)||float.IsInfinity(reach)||reach<=0f||float.IsNaN(minimumDot)||minimumDot<-1f||minimumDot>1f) return false;
  Vector3 delta=point-origin; float distance=delta.magnitude;
  if(float.IsNaN(distance)||float.IsInfinity(distance)||distance<0.001f||distance>reach||forward.sqrMagnitude<0.001f||Vector3.Dot(forward.normalized,delta/distance)<minimumDot) return false;
  return !scene.Raycast(origin,delta/distance,out _,distance,mask,QueryTriggerInteraction.Ignore);
 }
 static bool Finite(Vector3 v) => !float.IsNaN(v.x)&&!float.IsNaN(v.y)&&!float.IsNaN(v.z)&&!float.IsInfinity(v.x)&&!float.IsInfinity(v.y)&&!float.IsInfinity(v.z);
}
internal sealed class CreatureBrain {
 /// <summary>
 /// until is the deadline of the current timed phase; nextAttack is the earliest time a new warning
 /// may start.
 /// </summary>
 readonly bool rabbit,watcher; double until,nextAttack;
 internal CreaturePhase Phase {get;private set;} internal int Attack{get;private set;} internal bool Bitten{get;private set;}
 internal CreatureBrain(CreatureKind kind){rabbit=kind==CreatureKind.Hoehlenkaninchen;watcher=kind==CreatureKind.Maskenmann;}
 /// <summary>
 /// Phases only advance on a Tick at or after their deadline, so real durations are rounded up to
 /// the caller's tick rate. Worked example for the rabbit with a warning at t=10: it lunges at
 /// 10.65, recovers from 11.15, may hunt at 11.95, and may warn again at 13.45 (2.8 s after the
 /// lunge began).
 /// </summary>
 internal void Tick(double now,bool visible,double distance,bool interested,bool observed=false){
  if(Phase==CreaturePhase.Dead||double.IsNaN(now)||double.IsInfinity(now)) return;
  // Each observed tick pushes the freeze deadline 0.4 s ahead. Setting Bitten stops a pending
  // lunge from landing.
  if(watcher&&observed){Phase=CreaturePhase.Frozen;until=now+0.4;Bitten=true;return;}
  // The attack range is 3.2 for the rabbit and 2.1 for other kinds, while the wider noticing range
  // in Idle is 4 and 18.
  bool inRange=visible&&distance>=0&&distance<=(rabbit?3.2:2.1);
  switch(Phase){
   case CreaturePhase.Idle:if(interested||visible&&distance<=(rabbit?4:18)) Phase=CreaturePhase.Hunting;break;
   case CreaturePhase.Hunting:
    if(inRange&&now>=nextAttack){Phase=CreaturePhase.Warning;until=now+(rabbit?.65:.55);Attack++;Bitten=false;break;}
    if(!visible&&!interested) Phase=CreaturePhase.Idle; break;
   // The cooldown is measured from the start of the lunge, not from the end of recovery.
   case CreaturePhase.Warning:if(now>=until){Phase=CreaturePhase.Lunging;until=now+.5;nextAttack=now+2.8;}break;
   case CreaturePhase.Lunging:if(now>=until){Phase=CreaturePhase.Recovering;until=now+.8;}break;
   case CreaturePhase.Recovering:if(now>=until)Phase=visible||interested?CreaturePhase.Hunting:CreaturePhase.Idle;break;
   case CreaturePhase.Frozen:if(now>=until)Phase=visible||interested?CreaturePhase.Hunting:CreaturePhase.Idle;break;
  }
 }
 /// <summary>
 /// Allows at most one hit per lunge: the first call during Lunging returns true and later calls
 /// return false until a new warning clears Bitten.
 /// </summary>
 internal bool TryBite(){if(Phase!=CreaturePhase.Lunging||Bitten)return false;return Bitten=true;}
 /// <summary>
 /// Cancels any attack in progress, including from Frozen, and holds the creature in Recovering for
 /// 0.4 s. It is ignored once the creature is dead.
 /// </summary>
 internal void Interrupt(double now){if(Phase==CreaturePhase.Dead)return;Phase=CreaturePhase.Recovering;until=now+.4;Bitten=true;}
 /// <summary>
 /// Dead is terminal, because Tick and Interrupt both return early on it.
 /// </summary>
 internal void Kill(){Phase=CreaturePhase.Dead;Bitten=true;}
}
/// <summary>
/// Filters effect messages by epoch and sequence. Reset opens a new window, and Admit then requires
/// numbers above its floor that keep rising for each (kind, source) pair.
/// </summary>
internal sealed class EffectSequence {
 readonly Dictionary<(byte,ulong),int> seen = new();
 int floor,newest;
 /// <summary>
 /// A newer epoch always resets. The same epoch resets only with a sequence above every number
 /// already admitted, because newest tracks admitted numbers too. For example, after Reset(1,1,5)
 /// and Admit of 9, Reset(1,1,8) is refused.
 /// </summary>
 internal bool Reset(int currentEpoch,int incomingEpoch,int sequence){
  if(incomingEpoch<1||incomingEpoch<currentEpoch||sequence<1||(incomingEpoch==currentEpoch&&sequence<=newest))return false;
  floor=newest=sequence;seen.Clear();return true;
 }
 internal bool Admit(int expectedEpoch,int incomingEpoch,int sequence,byte kind,ulong source){
  // Kinds below 128 are refused outright. Sequence 5 after a reset at 5 is refused, while 6 is
  // accepted once per (kind, source) pair.
  if(incomingEpoch!=expectedEpoch||kind<128||sequence<=floor)return false;
  var key=(kind,source); if(seen.TryGetValue(key,out int previous)&&sequence<=previous)return false;
  seen[key]=sequence; if(sequence>newest)newest=sequence; return true;
 }
 /// <summary>
 /// Unlike Reset, this drops every mark, so any positive sequence of the expected epoch is admitted
 /// again.
 /// </summary>
 internal void Restart(){seen.Clear();floor=newest=0;}
}
/// <summary>
/// Loose means free-lying scrap that enemies may grab: not held, pocketed or parented anywhere.
/// </summary>
internal static class EnemyLoot { internal static bool Loose(GrabbableObject item)=>item!=null&&item.itemProperties!=null&&item.itemProperties.isScrap&&item.grabbable&&item.grabbableToEnemies&&!item.isHeld&&!item.isHeldByEnemy&&!item.isPocketed&&item.playerHeldBy==null&&item.parentObject==null;
 internal static bool PlayerHolding(GrabbableObject item)=>item!=null&&(item.playerHeldBy!=null||(item.isHeld&&!item.isHeldByEnemy));
 /// <summary>
 /// Attaching to the same anchor twice returns true with no side effects, and an item parented to
 /// another grip is refused.
 /// </summary>
 internal static bool Attach(ChaosCreature actor,GrabbableObject item){
  if(actor==null||item==null||actor.CarryAnchor==null||PlayerHolding(item))return false;
  if(item.parentObject!=null&&item.parentObject!=actor.CarryAnchor)return false;
  if(item.parentObject==actor.CarryAnchor)return true;
  var before=new AttachmentState(item);
  // The game callback runs after parentObject is set. Because the callback can change ownership, a
  // player grab is checked again afterwards. The item leaves HoarderBugAI.grabbableObjectsInMap,
  // and Drop adds it back.
  try{item.parentObject=actor.CarryAnchor;item.hasHitGround=false;item.GrabItemFromEnemy(actor);if(item==null||PlayerHolding(item))return false;item.isHeldByEnemy=true;item.EnablePhysics(false);HoarderBugAI.grabbableObjectsInMap?.Remove(item.gameObject);return true;}
  catch(Exception error){before.Restore(item);try{if(item!=null&&!PlayerHolding(item))item.DiscardItemFromEnemy();}catch(Exception rollback){Plugin.Log?.LogWarning("Schrottwichtel: Aufraeum-Callback: "+rollback.Message);}finally{before.Restore(item);}Plugin.Log?.LogWarning("Schrottwichtel: Aufheben abgebrochen: "+error.Message);return false;}
 }
 /// <summary>
 /// Returns true once the item has been released, even if the game callback failed. It returns
 /// false only when a player holds the item or it hangs on a grip other than expectedGrip.
 /// </summary>
 internal static bool Drop(GrabbableObject item,Transform expectedGrip,Vector3 from,Vector3 floor,bool outside){
  if(item==null||PlayerHolding(item)||(item.parentObject!=null&&item.parentObject!=expectedGrip))return false;
  // A floor point inside the ship bounds parents the item to the elevator, and any other point
  // parents it to the props container. With no StartOfRound both are null and the item is
  // unparented.
  var round=StartOfRound.Instance; bool ship=round?.shipBounds!=null&&round.shipBounds.bounds.Contains(floor);
  var parent=ship?round.elevatorTransform:round?.propsContainer; PrepareDrop(item,parent,from,floor,ship,outside);
  // The snapshot is taken after PrepareDrop, so a failed callback leaves the item in its dropped,
  // falling state, not back in the grip.
  var before=new AttachmentState(item);
  try{item.DiscardItemFromEnemy();}catch(Exception error){before.Restore(item);Plugin.Log?.LogWarning("Schrottwichtel: Ablege-Callback: "+error.Message);}
  // If a player grabbed the item during the callback, it is not re-listed as map loot.
  if(item==null||PlayerHolding(item))return true;
  if(HoarderBugAI.grabbableObjectsInMap!=null&&!HoarderBugAI.grabbableObjectsInMap.Contains(item.gameObject))HoarderBugAI.grabbableObjectsInMap.Add(item.gameObject);
  return true;
 }
 static void PrepareDrop(GrabbableObject item,Transform container,Vector3 from,Vector3 floor,bool ship,bool outside){
  // The item starts at from, with physics on, and falls toward floor. isInFactory is the inverse
  // of outside.
  if(item==null||PlayerHolding(item))return;item.parentObject=null;item.isHeldByEnemy=false;item.transform.SetParent(container,true);item.transform.position=from;
  item.isInElevator=ship;item.isInShipRoom=ship;item.isInFactory=!outside;item.EnablePhysics(true);item.hasHitGround=false;item.reachedFloorTarget=false;item.fallTime=0;
  // The fall start and target are stored in the container's local space when one exists, otherwise
  // in world space. floorYRot -1 is written together with the fresh fall state.
  item.startFallingPosition=container!=null?container.InverseTransformPoint(from):from;item.targetFloorPosition=container!=null?container.InverseTransformPoint(floor):floor;item.floorYRot=-1;
 }
 /// <summary>
 /// A full snapshot of an item's transform, grip, fall and area flags, collider enable states and
 /// map listing, used to undo failed enemy grabs.
 /// </summary>
 readonly struct AttachmentState {
  readonly Transform parent,grip; readonly Vector3 position,start,floor; readonly Quaternion rotation; readonly bool enemy,grounded,reached,inElevator,inShip,inFactory,mapped,grabbable,enemyGrabbable;
  readonly float fall; readonly int floorRotation; readonly Collider[] colliders; readonly bool[] enabled;
  internal AttachmentState(GrabbableObject item){
   parent=item.transform.parent;grip=item.parentObject;position=item.transform.position;rotation=item.transform.rotation;enemy=item.isHeldByEnemy;grounded=item.hasHitGround;reached=item.reachedFloorTarget;fall=item.fallTime;
   start=item.startFallingPosition;floor=item.targetFloorPosition;floorRotation=item.floorYRot;inElevator=item.isInElevator;inShip=item.isInShipRoom;inFactory=item.isInFactory;grabbable=item.grabbable;enemyGrabbable=item.grabbableToEnemies;
   // The collider array is cloned and each enabled flag copied, so later changes to the item's
   // array do not alter the snapshot.
   mapped=HoarderBugAI.grabbableObjectsInMap!=null&&HoarderBugAI.grabbableObjectsInMap.Contains(item.gameObject);colliders=item.propColliders!=null?(Collider[])item.propColliders.Clone():new Collider[0];enabled=new bool[colliders.Length];
   for(int i=0;i<colliders.Length;i++)enabled[i]=colliders[i]!=null&&colliders[i].enabled;
  }
  internal void Restore(GrabbableObject item){
   // Does nothing while a player holds the item, so a restore never pulls it out of a player's
   // hand.
   if(item==null||EnemyLoot.PlayerHolding(item))return;item.parentObject=grip;item.isHeldByEnemy=enemy;item.transform.SetParent(parent,true);item.transform.SetPositionAndRotation(position,rotation);
   item.hasHitGround=grounded;item.reachedFloorTarget=reached;item.fallTime=fall;item.startFallingPosition=start;item.targetFloorPosition=floor;item.floorYRot=floorRotation;
   // A fresh clone is handed back, so the snapshot's own array is never shared with the item and
   // Restore can run twice.
   item.isInElevator=inElevator;item.isInShipRoom=inShip;item.isInFactory=inFactory;item.grabbable=grabbable;item.grabbableToEnemies=enemyGrabbable;item.propColliders=(Collider[])colliders.Clone();
   for(int i=0;i<colliders.Length;i++)if(colliders[i]!=null)colliders[i].enabled=enabled[i];
   var map=HoarderBugAI.grabbableObjectsInMap;
   // Map membership is put back both ways: re-added if it was listed, removed if it was not.
   if(map!=null){if(mapped&&!map.Contains(item.gameObject))map.Add(item.gameObject);else if(!mapped)map.Remove(item.gameObject);}
  }
 }
}
internal static class ExtraPolicy {
 /// <summary>
 /// AreaLimit caps placed effects in one area at 8. Lifetimes are 8 s for the disco ball, 5 s for
 /// the fart grenade and 0 for every other kind.
 /// </summary>
 internal const int AreaLimit=8;internal static bool Placed(ChaosKind kind)=>kind==ChaosKind.Pupsgranate||kind==ChaosKind.DiscoKugel;internal static float Lifetime(ChaosKind kind)=>kind==ChaosKind.DiscoKugel?8:kind==ChaosKind.Pupsgranate?5:0;
 internal static bool Loose(bool held,bool enemyHeld,bool pocketed,bool holder,bool parent)=>!held&&!enemyHeld&&!pocketed&&!holder&&!parent;
 /// <summary>
 /// count must be 0..7, so the eighth placed effect in an area is the last. Commit waits until now
 /// reaches due.
 /// </summary>
 internal static bool CanCommit(bool server,bool spawned,bool loose,bool landed,int count,double now,double due)=>server&&spawned&&loose&&landed&&count>=0&&count<AreaLimit&&Finite(now)&&Finite(due)&&now>=due;
 /// <summary>
 /// The cloud radius is 3.2 inclusive, and a NaN or negative distance counts as outside.
 /// </summary>
 internal static bool InCloud(bool alive,bool sameRealm,double distance,bool clear)=>alive&&sameRealm&&Finite(distance)&&distance>=0&&distance<=3.2&&clear;
 internal static bool Finite(double n)=>!double.IsNaN(n)&&!double.IsInfinity(n);
}
internal static class InternBridge {
 /// <summary>
 /// Looks up an optional intern manager by reflection. A missing assembly, property or method, or
 /// any exception, yields null, so callers treat the player as having no bot.
 /// </summary>
 internal static object Find(PlayerControllerB player){if(player==null)return null;try{
  var type=Type.GetType("LethalInternship.SharedAbstractions.ManagerProviders.InternManagerProvider, LethalInternship.SharedAbstractions",false); var instance=type?.GetProperty("Instance")?.GetValue(null);
  // The bot is found by the player's client id cast to int.
  return instance?.GetType().GetMethod("GetInternAI",new[]{typeof(int)})?.Invoke(instance,new object[]{(int)player.playerClientId});
 }catch(Exception){return null;}}
 internal static bool TryDrop(PlayerControllerB player,GrabbableObject item){
  // Returns false when no bot or no DropItem(GrabbableObject) overload is found.
  var bot=Find(player); var method=bot?.GetType().GetMethod("DropItem",new[]{typeof(GrabbableObject)}); if(method==null)return false;
  try{method.Invoke(bot,new object[]{item});return true;}catch(Exception error){Plugin.Log.LogWarning("Bot konnte VideoChaos-Item nicht ablegen: "+error.Message);return false;}
 }
}
internal static class LootPolicy {
 /// <summary>
 /// Pickup needs contact range, 0 to 0.9 inclusive, and is refused inside the ship.
 /// </summary>
 internal static bool CanTake(bool server, bool alive, bool spawned, bool emptyHands, bool loose, bool sameArea, bool inShip, float distance, bool clear)
  => server && alive && spawned && emptyHands && loose && sameArea && !inShip && clear && !float.IsNaN(distance) && !float.IsInfinity(distance) && distance >= 0 && distance <= 0.9f;
}
internal sealed class LootSequence { readonly Dictionary<ulong,int> stamps=new();
 /// <summary>
 /// Each item needs a strictly rising positive sequence, and item id 0 is refused. At most 512
 /// distinct items are tracked, and once full only already-known items can advance.
 /// </summary>
 internal bool Admit(ulong item,int sequence){if(item==0||sequence<=0||stamps.TryGetValue(item,out int previous)&&sequence<=previous)return false;if(!stamps.ContainsKey(item)&&stamps.Count>=512)return false;stamps[item]=sequence;return true;}
 /// <summary>
 /// Current is true only for the latest admitted sequence of that item, letting a caller detect
 /// that a newer request replaced its own.
 /// </summary>
 internal bool Current(ulong item,int sequence)=>stamps.TryGetValue(item,out int current)&&current==sequence;internal void Clear()=>stamps.Clear();
}
internal sealed class CarryInbox<T> {
 internal readonly struct Entry { internal readonly ulong Item,Actor;internal readonly double Until;internal readonly T Payload;internal Entry(ulong item,ulong actor,T payload,double until){Item=item;Actor=actor;Payload=payload;Until=until;} }
 readonly int capacity;readonly Dictionary<ulong,Entry> pending=new();readonly LootSequence history=new();
 /// <summary>
 /// Capacity is clamped to 1..128, so 0 becomes 1 and 500 becomes 128.
 /// </summary>
 internal CarryInbox(int capacity=128)=>this.capacity=Math.Max(1,Math.Min(128,capacity));
 /// <summary>
 /// Modes 0 and 1 stage a carry and mode 2 cancels one. A cancel removes the entry only when the
 /// same actor staged it, and it does not consult the sequence history.
 /// </summary>
 internal CarryStage Stage(int mode,ulong actor,ulong item,int sequence,T payload,double now){
  if(mode<0||mode>2||actor==0||item==0||sequence<=0||double.IsNaN(now)||double.IsInfinity(now))return CarryStage.Rejected;
  if(mode==2){if(pending.TryGetValue(item,out var old)&&old.Actor==actor)pending.Remove(item);return CarryStage.Forgotten;}
  // A full inbox refuses new items but still lets a pending item be restaged with a newer
  // sequence. History outlives Remove and is cleared only by Clear.
  if((!pending.ContainsKey(item)&&pending.Count>=capacity)||!history.Admit(item,sequence))return CarryStage.Rejected;
  // Until is stamped 8 s ahead but is not enforced here, so expiry is up to the reader of Snapshot
  // or TryGet.
  pending[item]=new Entry(item,actor,payload,now+8.0);return CarryStage.Pending;
 }
 /// <summary>
 /// The copy lets callers Remove entries while walking the result.
 /// </summary>
 internal Entry[] Snapshot(){var result=new Entry[pending.Count];pending.Values.CopyTo(result,0);return result;}
 internal bool TryGet(ulong item,out Entry entry)=>pending.TryGetValue(item,out entry);internal bool Current(ulong item,int sequence)=>history.Current(item,sequence);
 internal void Remove(ulong item)=>pending.Remove(item);internal void Clear(){pending.Clear();history.Clear();}
}
internal static class NativeChaosInventory {
 /// <summary>
 /// Drops only through the owning client, while the item sits in the live player's hand and no
 /// terminal, ladder or special animation is active.
 /// </summary>
 internal static bool TryDrop(PlayerControllerB player,ChaosItem item){if(player==null||item==null||!player.IsOwner||player.isPlayerDead||!player.isPlayerControlled||player.currentlyHeldObjectServer!=item||item.playerHeldBy!=player||!item.isHeld||item.isPocketed||player.inTerminalMenu||player.isClimbingLadder||player.inSpecialInteractAnimation||player.isGrabbingObjectAnimation)return false;
 player.DiscardHeldObject(false);return true;}
}
internal static class NaturalSpawns {
 /// <summary>
 /// Configure must run before Register, which reads Enabled and Weights for the kind.
 /// </summary>
 internal static ConfigEntry<bool> Enabled;internal static readonly Dictionary<CreatureKind,EnemyType> Types=new();internal static readonly Dictionary<CreatureKind,ConfigEntry<int>> Weights=new();
 internal static void Configure(ConfigFile config){
  Enabled=config.Bind("NaturalSpawns","Enabled",true,"Die drei neuen Gegner erscheinen auch zufaellig ueber die normalen Mond-Spawns. Neustart erforderlich; der Host entscheidet.");
  Bind(config,CreatureKind.Entenwaechter,12,"EntenwaechterWeight","Relatives Spawn-Gewicht draussen am Tag (keine Prozentangabe). 0 schaltet diesen natuerlichen Spawn ab.");
  Bind(config,CreatureKind.Zollwaechter,12,"ZollwaechterWeight","Relatives Spawn-Gewicht im Gebaeude. 0 schaltet diesen natuerlichen Spawn ab.");
  Bind(config,CreatureKind.Flimmerkasten,10,"FlimmerkastenWeight","Relatives Spawn-Gewicht im Gebaeude. 0 schaltet diesen natuerlichen Spawn ab.");
 }
 static void Bind(ConfigFile config,CreatureKind kind,int weight,string key,string help)=>Weights[kind]=config.Bind("NaturalSpawns",key,weight,new ConfigDescription(help,new AcceptableValueRange<int>(0,100)));
 internal static bool Outside(CreatureKind kind)=>kind==CreatureKind.Entenwaechter; internal static LethalLib.Modules.Enemies.SpawnType Zone(CreatureKind kind)=>Outside(kind)?LethalLib.Modules.Enemies.SpawnType.Daytime:LethalLib.Modules.Enemies.SpawnType.Default;
 /// <summary>
 /// Non-novel kinds throw. Each natural type is capped at one living instance with power 1, and its
 /// spawn curve rises linearly from 0.65 to 1.
 /// </summary>
 internal static void Prepare(CreatureKind kind,EnemyType type){if(!Summons.Novel(kind))throw new ArgumentOutOfRangeException(nameof(kind));type.name="ZenbeTia.VideoChaos.Natural."+kind;type.isOutsideEnemy=Outside(kind);type.isDaytimeEnemy=Outside(kind);type.PowerLevel=1f;type.DiversityPowerLevel=1;type.MaxCount=1;type.spawnInGroupsOf=1;type.probabilityCurve=AnimationCurve.Linear(0f,0.65f,1f,1f);type.numberSpawnedFalloff=AnimationCurve.Linear(0f,1f,1f,1f);type.useNumberSpawnedFalloff=false;type.spawningDisabled=false;type.requireNestObjectsToSpawn=false;type.spawnFromWeeds=false;type.normalizedTimeInDayToLeave=1f;type.doorSpeedMultiplier=1f;type.increasedChanceInterior=-1;type.SizeLimit=kind==CreatureKind.Entenwaechter?NavSizeLimit.SmallSpaces:NavSizeLimit.MediumSpaces;type.WaterType=EnemyWaterType.Normal;type.audioClips=Array.Empty<AudioClip>();type.miscAnimations=Array.Empty<MiscAnimation>();}
 /// <summary>
 /// The type is always recorded in Types, even when spawning is disabled or the weight is 0. A
 /// second registration of the same kind throws from Dictionary.Add.
 /// </summary>
 internal static void Register(CreatureKind kind,EnemyType type){Types.Add(kind,type);int weight=Weights[kind].Value;if(!Enabled.Value||weight<=0)return;
  // Weight applies to all levels, while the company building and Gordion get weight 0.
  LethalLib.Modules.Enemies.RegisterEnemy(type,Zone(kind),new Dictionary<LethalLib.Modules.Levels.LevelTypes,int>{{LethalLib.Modules.Levels.LevelTypes.All,weight}},new Dictionary<string,int>{{"companybuildinglevel",0},{"gordionlevel",0}},null,null);}
 /// <summary>
 /// Returns the type's power to the pool its flags select, daytime first, clamped at zero. An
 /// inside refund also clears cannotSpawnMoreInsideEnemies.
 /// </summary>
 internal static void Refund(RoundManager round,EnemyType type){if(round==null||type==null)return;if(type.isDaytimeEnemy)round.currentDaytimeEnemyPower=Mathf.Max(0f,round.currentDaytimeEnemyPower-type.PowerLevel);else if(type.isOutsideEnemy)round.currentOutsideEnemyPower=Mathf.Max(0f,round.currentOutsideEnemyPower-type.PowerLevel);else{round.currentEnemyPower=Mathf.Max(0f,round.currentEnemyPower-type.PowerLevel);round.cannotSpawnMoreInsideEnemies=false;}}
}
internal static class Summons {
 /// <summary>
 /// Relies on the enum order: any kind with a value from Entenwaechter to Flimmerkasten inclusive
 /// counts.
 /// </summary>
 internal static bool Novel(CreatureKind kind)=>kind>=CreatureKind.Entenwaechter&&kind<=CreatureKind.Flimmerkasten;
 /// <summary>
 /// Maps each of seven summoning items to its creature and reports false with None for any other
 /// item.
 /// </summary>
 internal static bool Creature(ChaosKind item,out CreatureKind kind){switch(item){case ChaosKind.Polterkiste:kind=CreatureKind.Kistenbeisser;return true;case ChaosKind.Zauberhut:kind=CreatureKind.Hoehlenkaninchen;return true;case ChaosKind.Wichtelsack:kind=CreatureKind.Schrottwichtel;return true;case ChaosKind.AlteMaske:kind=CreatureKind.Maskenmann;return true;case ChaosKind.Quietschei:kind=CreatureKind.Entenwaechter;return true;case ChaosKind.Aktenkoffer:kind=CreatureKind.Zollwaechter;return true;case ChaosKind.MiniFernseher:kind=CreatureKind.Flimmerkasten;return true;default:kind=CreatureKind.None;return false;}}
 internal static string Name(CreatureKind kind)=>kind switch{CreatureKind.Entenwaechter=>"Entenwaechter",CreatureKind.Zollwaechter=>"Zollwaechter",CreatureKind.Flimmerkasten=>"Flimmerkasten",_=>null};
}
internal sealed class NovelEnemyPolicy { readonly CreatureKind kind; double until,nextAttack;
 internal CreaturePhase Phase{get;private set;} internal bool Bitten{get;private set;} internal int Attacks{get;private set;}
 internal NovelEnemyPolicy(CreatureKind kind)=>this.kind=kind;
 internal void Tick(double now,bool visible,double distance,bool alerted,bool lit,bool distracted){
  // A NaN, infinite or negative distance skips the tick entirely, unlike CreatureBrain, which only
  // checks time.
  if(Phase==CreaturePhase.Dead||!ExtraPolicy.Finite(now)||!ExtraPolicy.Finite(distance)||distance<0)return;
  // The duck guard reacts to alerts, not to sight, yet still needs visible to start an attack.
  bool seen=kind==CreatureKind.Entenwaechter?alerted:visible;
  // Light restarts a 0.65 s flee each tick, and a flee ends in a 0.25 s recovery.
  if(kind==CreatureKind.Flimmerkasten&&lit){Phase=CreaturePhase.Fleeing;until=now+.65;Bitten=true;return;}
  // A distraction freezes with no deadline, and the first undistracted tick leaves Frozen at once.
  if(kind==CreatureKind.Zollwaechter&&distracted){Phase=CreaturePhase.Frozen;Bitten=true;return;}
  if(Phase==CreaturePhase.Fleeing){if(now>=until){Phase=CreaturePhase.Recovering;until=now+.25;}return;}if(Phase==CreaturePhase.Frozen){Phase=seen?CreaturePhase.Hunting:CreaturePhase.Idle;return;}
  // For these two kinds losing sight drops to Idle from any phase, even mid-lunge, and blocks the
  // bite. Flimmerkasten keeps cycling.
  if(!seen&&(kind==CreatureKind.Entenwaechter||kind==CreatureKind.Zollwaechter)){Phase=CreaturePhase.Idle;Bitten=true;return;}
  // Strike range is 2 for Zollwaechter and 2.4 otherwise, and the warning lasts 0.85 or 0.75 s.
  switch(Phase){case CreaturePhase.Idle:if(seen)Phase=CreaturePhase.Hunting;break;case CreaturePhase.Hunting:if(!seen){Phase=CreaturePhase.Idle;break;}if(visible&&distance<=(kind==CreatureKind.Zollwaechter?2:2.4)&&now>=nextAttack){Phase=CreaturePhase.Warning;until=now+(kind==CreatureKind.Zollwaechter?.85:.75);Bitten=false;Attacks++;}break;
   // The lunge lasts 0.45 s, and the 3.2 s cooldown runs from its start.
   case CreaturePhase.Warning:if(now>=until){Phase=CreaturePhase.Lunging;until=now+.45;nextAttack=now+3.2;}break;
   case CreaturePhase.Lunging:if(now>=until){Phase=CreaturePhase.Recovering;until=now+.85;}break;
   case CreaturePhase.Recovering:if(now>=until)Phase=seen?CreaturePhase.Hunting:CreaturePhase.Idle;break;}
 }
 internal bool TryBite(){if(Phase!=CreaturePhase.Lunging||Bitten)return false;return Bitten=true;}
 /// <summary>
 /// Interrupt forces a 0.5 s recovery and cancels any pending hit.
 /// </summary>
 internal void Interrupt(double now){if(Phase!=CreaturePhase.Dead){Phase=CreaturePhase.Recovering;until=now+.5;Bitten=true;}}
 internal void Kill(){Phase=CreaturePhase.Dead;Bitten=true;}
}
