/*
 * Carries the held-mine throw and disarm handshake over one named Netcode message channel, along
 * with server-to-client broadcasts of mine flight, explosions and effects. Each frame
 * EnsureRegistered rebinds the handler when needed, expires stale server requests and turns the
 * local player's Z key or middle-mouse release into a request. The server checks the request in
 * Request or RequestDisarm, stores a Pending entry keyed by the mine's network id and tells the
 * holder to drop the mine. Once the holder reports Ready, LaunchAfterDiscard waits until the mine
 * is no longer held, then launches it or starts it following. Every message begins with a kind
 * byte and the mine id, so Send and Handle must agree on the fields each kind carries.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Reflection; using BepInEx.Bootstrap; using GameNetcodeStuff; using HarmonyLib; using Unity.Collections; using Unity.Netcode; using UnityEngine; using UnityEngine.InputSystem; using LorsaLio.Behaviours; using LorsaLio.Patches;
namespace LorsaLio { internal static class ThrowNetwork { private const string Channel="galrorex.landmines.frisbee.v2"; private static NetworkManager manager; private static float nextRequest; private static readonly System.Random Random=new System.Random(); private static readonly FieldInfo Throwing=typeof(PlayerControllerB).GetField("throwingObject",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic); private static readonly Dictionary<ulong,Pending> Requests=new Dictionary<ulong,Pending>(); private sealed class Pending { internal ulong Client; internal Vector3 Direction; internal Vector3 Origin; internal float Expires; internal bool Ready; internal bool Follow; internal ulong GuidedTarget=ulong.MaxValue; } private static bool aiming; private static ulong aimMine,aimTarget; private static void ClearAim(){aiming=false;CheatHud.Guided=null;}
 /// <summary>
 /// Returns true with the given percent chance: NextDouble lies in [0,1), so percent 25 succeeds
 /// for draws below 0.25, 0 never succeeds and 100 or more always does.
 /// </summary>
 internal static bool Roll(float percent){return Random.NextDouble()*100d<percent;}
 /// <summary>
 /// Runs every frame from ThrowRunner. With no listening NetworkManager, all state is dropped. A
 /// new manager instance gets the handler registered again only after the old registration and its
 /// pending requests are released.
 /// </summary>
 internal static void EnsureRegistered(){NetworkManager current=NetworkManager.Singleton;if(current==null||!current.IsListening){if(manager!=null)Unregister();return;} if(manager!=current){Unregister();manager=current;manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel,Handle);}
 // On the server, each request past its expiry is cancelled on the mine and removed; keys are
 // collected first because the dictionary can't change while it is being enumerated. Input is then
 // ignored and guided aim cleared in several cases: the local player is busy (dead, typing, in a
 // menu, animating, throwing according to the reflected throwingObject field, climbing), isn't
 // holding a spawned mine with no request outstanding, or the mine's variant is negative or 7.
 if(manager.IsServer){List<ulong> expired=new List<ulong>();foreach(KeyValuePair<ulong,Pending> e in Requests)if(Time.realtimeSinceStartup>e.Value.Expires)expired.Add(e.Key);foreach(ulong id in expired){CustomMine m=Find(id);if(m!=null)m.CancelLaunch();Requests.Remove(id);}} PlayerControllerB self=GameNetworkManager.Instance!=null?GameNetworkManager.Instance.localPlayerController:null;if(self==null||!self.IsOwner||self.isPlayerDead||self.isTypingChat||self.inTerminalMenu||self.inSpecialMenu||self.inSpecialInteractAnimation||self.isGrabbingObjectAnimation||(bool)Throwing.GetValue(self)||self.isClimbingLadder||(self.quickMenuManager!=null&&self.quickMenuManager.isMenuOpen)){ClearAim();return;}CustomMine mine=self.currentlyHeldObjectServer as CustomMine;if(mine==null||mine.RequestPending||!mine.IsSpawned){ClearAim();return;}MineVariants.UpdateMine(mine);if(mine.Variant<0||mine.Variant==7){ClearAim();return;}
 // The first eligible frame for a mine sends a disarm request instead of reading throw input.
 // DisarmRequested keeps this from repeating while it stays set, and returning here means a throw
 // can only start on a later frame.
 if(!mine.DisarmRequested){mine.DisarmRequested=true;mine.WaitForLaunch();if(manager.IsServer) RequestDisarm(manager.LocalClientId,mine.NetworkObjectId);else Send(11,mine.NetworkObjectId,0,Vector3.zero);return;}
 // Aiming is dropped if the held mine changed or cheats are no longer allowed. A middle-button
 // press starts guided aiming at the target SelectTarget picks along the camera's forward. The HUD
 // shows the training-dummy label, the player's username, or a no-target prompt when no name is
 // found.
 Mouse aimMouse=Mouse.current;if(aiming&&(aimMine!=mine.NetworkObjectId||!BriviniaCheats.Allowed(self)))ClearAim();if(aimMouse!=null&&aimMouse.middleButton.wasPressedThisFrame&&BriviniaCheats.Allowed(self)){aiming=true;aimMine=mine.NetworkObjectId;aimTarget=BriviniaCheats.SelectTarget(self,self.gameplayCamera.transform.forward);string name=aimTarget==TestingTargetApi.TargetId&&TestingTargetApi.Point(out _)?"Training dummy":Tp2Mine.Player(aimTarget)?.playerUsername;CheatHud.Guided=name!=null?"GUIDED TARGET: "+name+"\nRelease MMB to throw":"GUIDED: NO TARGET\nRelease and aim again";}
 // Aiming ends if the button is neither held nor released this frame, which covers a release that
 // happened while input was being skipped. Only the release frame makes a guided request. A target
 // with no aim point only changes the HUD text here.
 if(aiming&&(aimMouse==null||(!aimMouse.middleButton.isPressed&&!aimMouse.middleButton.wasReleasedThisFrame)))ClearAim();bool guidedRequest=aiming&&aimMouse!=null&&aimMouse.middleButton.wasReleasedThisFrame;ulong guidedTarget=aimTarget; if(aiming&&aimTarget!=ulong.MaxValue&&!BriviniaCheats.AimPoint(aimTarget,out _))CheatHud.Guided="GUIDED: TARGET LOST\nRelease and aim again";
 // A guided release is dropped silently unless a target was picked and still has an aim point;
 // without a guided release, only a Z press this frame continues.
 if(guidedRequest){ClearAim();if(guidedTarget==ulong.MaxValue||!BriviniaCheats.AimPoint(guidedTarget,out _))return;}else{if(Keyboard.current==null||!Keyboard.current.zKey.wasPressedThisFrame)return;ClearAim();}
 // Requests are throttled to one per 0.3 s of real time, so a request at 10.0 blocks input until
 // 10.3. Kind 15 carries the guided target in Send's last argument, and for kind 0 Send doesn't
 // write that field.
 if(Time.realtimeSinceStartup<nextRequest)return;nextRequest=Time.realtimeSinceStartup+0.3f; mine.WaitForLaunch();Vector3 direction=self.gameplayCamera.transform.forward;if(manager.IsServer)Request(manager.LocalClientId,mine.NetworkObjectId,direction,guidedRequest,guidedTarget);else Send((byte)(guidedRequest?15:0),mine.NetworkObjectId,0,direction,0,guidedTarget);}
 /// <summary>
 /// Also clears aiming and every pending request so none carry over to the next manager.
 /// </summary>
 internal static void Unregister(){if(manager!=null&&manager.CustomMessagingManager!=null)manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);manager=null;ClearAim();Requests.Clear();}
 /// <summary>
 /// Returns null when no manager is bound, when the id isn't spawned, or when the object has no
 /// CustomMine.
 /// </summary>
 private static CustomMine Find(ulong id){if(manager==null||!manager.SpawnManager.SpawnedObjects.TryGetValue(id,out NetworkObject obj))return null;return obj.GetComponent<CustomMine>();}
 /// <summary>
 /// Reads the kind byte and mine id, then the fields Send wrote for that kind. Client requests
 /// (kinds 0, 15, 11 and 2) are acted on only by the server. Messages from client id 0, the server,
 /// drive drop approval (1) and cancellation (5), and on clients only they also drive flight,
 /// detonation, effects and beeps. TryBeginRead checks for 12 bytes of vector, or 20 when a guided
 /// target id follows, before reading. Any read failure is caught and logged, and the message is
 /// dropped.
 /// </summary>
 private static void Handle(ulong sender,FastBufferReader reader){try{reader.ReadValueSafe(out byte kind);reader.ReadValueSafe(out ulong id);if((kind==0||kind==15)&&manager.IsServer){if(!reader.TryBeginRead(kind==15?20:12))return;Vector3 received=ReadVector(ref reader);ulong selectedTarget=ulong.MaxValue;if(kind==15)reader.ReadValueSafe(out selectedTarget);Request(sender,id,received,kind==15,selectedTarget);}else if(kind==11&&manager.IsServer)RequestDisarm(sender,id);else if(kind==2&&manager.IsServer)Ready(sender,id);else if(kind==1&&sender==0)DropApproved(id);else if(kind==12&&sender==0&&!manager.IsServer){Vector3 position=ReadVector(ref reader);reader.ReadValueSafe(out float _);ChompCall.Flash(position);}else if(kind==14&&sender==0&&!manager.IsServer){Vector3 explosion=ReadVector(ref reader);WorldMineExplosion.Play(Find(id),explosion);}else if(kind==13&&sender==0&&!manager.IsServer){ReadVector(ref reader);reader.ReadValueSafe(out float value);ThrowRunner.Instance.StartCoroutine(ChompCall.ApplyDogLocation(id,value>.5f));}else if(kind==10&&sender==0&&!manager.IsServer){ReadVector(ref reader);reader.ReadValueSafe(out float progress);CustomMine target=Find(id);if(target!=null)target.PlayTimerBeep(progress);}else if(kind==9&&sender==0&&!manager.IsServer){Vector3 position=ReadVector(ref reader);reader.ReadValueSafe(out float progress);CustomMine target=Find(id);if(target!=null)target.ReceiveFollow(position,progress);}else if(kind==8&&sender==0&&!manager.IsServer){Vector3 position=ReadVector(ref reader);reader.ReadValueSafe(out float progress);reader.ReadValueSafe(out ulong thrower);CustomMine target=Find(id);if(target!=null)target.ReceiveScreamer(position,progress,thrower);}
 else if(kind==5&&sender==0){CustomMine m=Find(id);if(m!=null)m.CancelLaunch();}else if((kind==3||kind==4||kind==6||kind==7)&&sender==0&&!manager.IsServer){Vector3 v=ReadVector(ref reader);reader.ReadValueSafe(out float age);CustomMine m=Find(id);if(m!=null){if(kind==7)m.ReceiveDetonation(v);else if(kind==6)m.StopFlight(v);else m.ReceiveFlight(v,age,kind==4);}}}catch(Exception e){Plugin.Log.LogError("[Frisbee] Network message rejected: "+e.Message);}}
 /// <summary>
 /// Server-side check of a throw. The mine must exist and be held by the sending client, who must
 /// be alive. It must not be exploding or already pending. The direction must be finite with a
 /// squared length of at least 0.5; camera forward is about 1. Guided throws also need cheats
 /// allowed for the thrower, a variant other than 7, the mine in the thrower's hand and a valid
 /// target. Every failure goes through Reject, so the client cancels its waiting mine.
 /// </summary>
 private static void Request(ulong sender,ulong id,Vector3 direction,bool guided=false,ulong selected=ulong.MaxValue){CustomMine mine=Find(id);PlayerControllerB thrower=mine!=null?mine.playerHeldBy:null;bool validDirection=!float.IsNaN(direction.sqrMagnitude)&&!float.IsInfinity(direction.sqrMagnitude);if(mine==null||thrower==null||thrower.actualClientId!=sender||thrower.isPlayerDead||!mine.isHeld||mine.IsExploding||!validDirection||direction.sqrMagnitude<.5f||Requests.ContainsKey(id)){Reject(sender,id);return;}if(!Plugin.EnableThrow.Value){Reject(sender,id);return;} ulong target=ulong.MaxValue;if(guided){if(!BriviniaCheats.Allowed(thrower)||mine.Variant==7||thrower.currentlyHeldObjectServer!=mine){Reject(sender,id);return;}mine.QuietDiagnostics=true;target=selected;if(!BriviniaCheats.ValidTarget(thrower,target)){Reject(sender,id);return;}}
 // Unguided throws can misfire: with MisfirePercent at 10, about one in ten detonates in hand and
 // stores no Pending. A successful roll stores the normalized direction, an origin 0.2 below the
 // thrower's camera and a 3 s expiry. The host approves its own drop directly, and remote clients
 // get kind 1.
 mine.WaitForLaunch();if(!guided&&Roll(Plugin.MisfirePercent.Value)){Plugin.Log.LogInfo($"[Frisbee] Z misfire ({Plugin.MisfirePercent.Value:F0}% setting), client={sender}");mine.Detonate("Z misfire in hand");return;}Requests[id]=new Pending{Client=sender,Direction=direction.normalized,GuidedTarget=target,
 Origin=thrower.gameplayCamera.transform.position-Vector3.up*.2f,Expires=Time.realtimeSinceStartup+3f};if(sender==manager.LocalClientId)DropApproved(id);else Send(1,id,sender,Vector3.zero);}
 /// <summary>
 /// Uses the same holder checks as a throw, plus the follow option must be enabled. A failed
 /// FollowChance roll is logged and rejected, leaving a normal pickup. A success stores a Follow
 /// request with no direction and goes through the same drop handshake.
 /// </summary>
 private static void RequestDisarm(ulong sender,ulong id){CustomMine mine=Find(id);PlayerControllerB thrower=mine!=null?mine.playerHeldBy:null;if(mine==null||thrower==null||thrower.actualClientId!=sender||thrower.isPlayerDead||!mine.isHeld||mine.IsExploding||Requests.ContainsKey(id)||!Plugin.FollowEnabled.Value){Reject(sender,id);return;}mine.WaitForLaunch();if(!Roll(Plugin.FollowChance.Value)){Plugin.Log.LogInfo($"[Disarm] Normal pickup mine={id}, chance={Plugin.FollowChance.Value:F1}%");Reject(sender,id);return;}Requests[id]=new Pending{Client=sender,Follow=true,Expires=Time.realtimeSinceStartup+3f};if(sender==manager.LocalClientId)DropApproved(id);else Send(1,id,sender,Vector3.zero);}
 /// <summary>
 /// Cancels the waiting mine directly for the host, or sends kind 5 to a remote client.
 /// </summary>
 private static void Reject(ulong sender,ulong id){if(sender==manager.LocalClientId){CustomMine m=Find(id);if(m!=null)m.CancelLaunch();}else Send(5,id,sender,Vector3.zero);}
 /// <summary>
 /// Runs on the holding client. It returns unless the mine is still in the local player's hand and
 /// the player is alive, then discards the mine at its current position and reports Ready to the
 /// server.
 /// </summary>
 private static void DropApproved(ulong id){CustomMine mine=Find(id);PlayerControllerB self=GameNetworkManager.Instance.localPlayerController;if(mine==null||self==null||self.currentlyHeldObjectServer!=mine||self.isPlayerDead)return;mine.WaitForLaunch();self.DiscardHeldObject(true,null,mine.transform.position,false);if(manager.IsServer)Ready(manager.LocalClientId,id);else Send(2,id,0,Vector3.zero);}
 /// <summary>
 /// Accepts Ready only once and only from the client that owns the Pending, then starts the launch
 /// wait on the persistent ThrowRunner.
 /// </summary>
 private static void Ready(ulong sender,ulong id){if(!Requests.TryGetValue(id,out Pending pending)||pending.Client!=sender||pending.Ready)return;pending.Ready=true;ThrowRunner.Instance.StartCoroutine(LaunchAfterDiscard(id,pending));}
 /// <summary>
 /// Waits one frame, then polls each frame until the discard leaves the mine unheld, the mine is
 /// gone or exploding, or the expiry passes. An unheld mine starts following the requester, or is
 /// launched from the stored origin and direction with guidance when a target was stored. Breaking
 /// out or timing out removes the request and rejects it.
 /// </summary>
 private static IEnumerator LaunchAfterDiscard(ulong id,Pending pending){yield return null;while(manager!=null&&Time.realtimeSinceStartup<pending.Expires){CustomMine mine=Find(id);if(mine==null||mine.IsExploding)break;if(!mine.isHeld){Requests.Remove(id);if(pending.Follow){mine.BeginFollowing(pending.Client);Plugin.Log.LogInfo($"[Disarm] Chase started on confirmed grab: mine={id}, player={pending.Client}");}else{mine.Launch(pending.Origin,pending.Direction,pending.Client);if(pending.GuidedTarget!=ulong.MaxValue)mine.Guide(pending.GuidedTarget);else Plugin.Log.LogInfo($"[Frisbee] Launch id={id}, client={pending.Client}, speed={Plugin.ThrowSpeed.Value:F1}");}yield break;}yield return null;}Requests.Remove(id);if(manager!=null)Reject(pending.Client,id);}
 /// <summary>
 /// Server only; each message goes to every connected client except the host. The flags pick one
 /// kind in priority order: exploding 7, abrupt stop 6, landed 4, else in flight 3. For example,
 /// landed and exploding both true send 7.
 /// </summary>
 internal static void Broadcast(CustomMine mine,bool landed=false,bool abruptStop=false,bool exploding=false){if(manager==null||!manager.IsServer)return;byte kind=exploding?(byte)7:(abruptStop?(byte)6:(landed?(byte)4:(byte)3));foreach(ulong client in manager.ConnectedClientsIds)if(client!=manager.LocalClientId)Send(kind,mine.NetworkObjectId,client,mine.FlightPosition,mine.FlightAge);}
 /// <summary>
 /// Screamer updates add the thrower id as a third field; follow updates carry position and age
 /// like flight updates.
 /// </summary>
 internal static void BroadcastScreamer(CustomMine mine,ulong thrower){if(manager==null||!manager.IsServer)return;foreach(ulong client in manager.ConnectedClientsIds)if(client!=manager.LocalClientId)Send(8,mine.NetworkObjectId,client,mine.FlightPosition,mine.FlightAge,thrower);}internal static void BroadcastFollow(CustomMine mine){if(manager==null||!manager.IsServer)return;foreach(ulong client in manager.ConnectedClientsIds)if(client!=manager.LocalClientId)Send(9,mine.NetworkObjectId,client,mine.FlightPosition,mine.FlightAge);}
 /// <summary>
 /// The beep progress travels in the age slot.
 /// </summary>
 internal static void BroadcastTimerBeep(CustomMine mine,float progress){if(manager==null||!manager.IsServer)return;foreach(ulong client in manager.ConnectedClientsIds)if(client!=manager.LocalClientId)Send(10,mine.NetworkObjectId,client,mine.FlightPosition,progress);}
 /// <summary>
 /// The chomp flash has no mine, so id 0 is sent.
 /// </summary>
 internal static void BroadcastChomp(Vector3 position){if(manager==null||!manager.IsServer)return;foreach(ulong client in manager.ConnectedClientsIds)if(client!=manager.LocalClientId)Send(12,0,client,position);}
 /// <summary>
 /// Calls EnsureRegistered first so the cached manager is current even when this runs before the
 /// frame's Update.
 /// </summary>
 internal static void BroadcastWorldExplosion(ulong id,Vector3 position){EnsureRegistered();if(manager==null||!manager.IsServer)return;foreach(ulong client in manager.ConnectedClientsIds)if(client!=manager.LocalClientId)Send(14,id,client,position);}
 /// <summary>
 /// Outside is sent as 1 and inside as 0 in the age slot, and Handle treats values above 0.5 as
 /// outside.
 /// </summary>
 internal static void BroadcastDogLocation(ulong id,bool outside){if(manager==null||!manager.IsServer)return;foreach(ulong client in manager.ConnectedClientsIds)if(client!=manager.LocalClientId)Send(13,id,client,Vector3.zero,outside?1f:0f);}
 /// <summary>
 /// Layout: kind byte, mine id, then a vector for kinds 0, 3, 4, 6 to 10 and 12 to 15, a float for
 /// 3, 4, 6 to 10, 12 and 13, and a ulong for 8 and 15. The largest, kind 8, is 1+8+12+4+8 = 33
 /// bytes, within the 64-byte buffer. Kinds 1, 2, 5 and 11 carry only the id.
 /// </summary>
 private static void Send(byte kind,ulong id,ulong target,Vector3 vector,float age=0,ulong thrower=0){using(FastBufferWriter writer=new FastBufferWriter(64,Allocator.Temp)){writer.WriteValueSafe(ref kind);writer.WriteValueSafe(ref id);if(kind==0||kind==3||kind==4||kind==15||kind==6||kind==7||kind==8||kind==9||kind==10||kind==12||kind==13||kind==14){writer.WriteValueSafe(ref vector.x);writer.WriteValueSafe(ref vector.y);writer.WriteValueSafe(ref vector.z);}if(kind==3||kind==4||kind==6||kind==7||kind==8||kind==9||kind==10||kind==12||kind==13)writer.WriteValueSafe(ref age);if(kind==8||kind==15)writer.WriteValueSafe(ref thrower);manager.CustomMessagingManager.SendNamedMessage(Channel,target,writer);}}
 /// <summary>
 /// Reads x, y, z in the order Send writes them.
 /// </summary>
 private static Vector3 ReadVector(ref FastBufferReader reader){reader.ReadValueSafe(out float x);reader.ReadValueSafe(out float y);reader.ReadValueSafe(out float z);return new Vector3(x,y,z);}} }
