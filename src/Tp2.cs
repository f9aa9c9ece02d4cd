/*
 * Teleports a player when a custom mine fires, and also runs a timed lift, teleport and descent
 * sequence for a player. TpMine.Activate runs on the server. It picks a player and a clear NavMesh
 * spot inside or outside, then runs Apply locally and sends the same four values to every other
 * connected client, where Receive runs Apply. Apply flashes and scorches the origin, plays the
 * chime, and teleports the player after 0.15 s. Tp2Sequence is a per-player component that lifts
 * the player, teleports them above a destination and lowers them, restoring input flags and camera
 * when destroyed. Clients receive teleports only after EnsureRegistered has run, and Apply plays a
 * sound only once LoadAudio has set the clip.
 */
#nullable disable
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Networking;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace LorsaLio {
  /// <summary>
  /// Call Initialize right after adding this component; until then player is null and the first
  /// LateUpdate destroys it.
  /// </summary>
  internal sealed class Tp2Sequence:MonoBehaviour {
    /// <summary>
    /// Private pitch fields on the player, reached by reflection; both are written together so they
    /// always hold the same angle.
    /// </summary>
    private static readonly FieldInfo CameraUp=AccessTools.Field(typeof(PlayerControllerB),"cameraUp");
    private static readonly FieldInfo OldCameraUp=AccessTools.Field(typeof(PlayerControllerB),"oldCameraUp");
    bool protection;
    PlayerControllerB player;
    Vector3 origin,destination;
    double start;
    /// <summary>
    /// voiceAt and arrival are seconds after start; descent is a duration after arrival; frameTime
    /// is how long each overlay frame stays up.
    /// </summary>
    float height,voiceAt,frameTime,arrival,descent;
    /// <summary>
    /// The old* flags keep the pre-sequence values for OnDestroy. teleported and voicePlayed latch
    /// so each one-time step fires once.
    /// </summary>
    bool oldMove,oldInteract,oldSpecial,teleported,voicePlayed,completed;
    Quaternion originalCamera;
    float initialPitch;
    GameObject overlay;
    RawImage frame;
    /// <summary>
    /// Turns false once OnDestroy clears protection, and also while the player is dead or outside a
    /// round.
    /// </summary>
    internal bool Protected
      =>protection&&player!=null&&!player.isPlayerDead&&CardPunishments.InRound;
    /// <summary>
    /// time is a Tp2Mine.Now timestamp. The flash sound gets the time already elapsed since then,
    /// so a late Initialize starts the sound partway through.
    /// </summary>
    internal void Initialize(
      PlayerControllerB p,Vector3 from,Vector3 sound,Vector3 to,double time,
      float h,float voice,float frameDuration,float tp,float down
    ) {
      player=p; origin=from; destination=to; start=time; height=h;
      voiceAt=voice; frameTime=frameDuration; arrival=tp; descent=down; protection=true;
      // Saved before being overwritten on the next lines, so OnDestroy can restore them.
      oldMove=p.disableMoveInput; oldInteract=p.disableInteract;
      oldSpecial=p.inSpecialInteractAnimation;
      originalCamera=p.gameplayCamera.transform.localRotation;
      initialPitch=(float)CameraUp.GetValue(p);
      p.disableMoveInput=true; p.disableInteract=true; p.inSpecialInteractAnimation=true;
      ResetFall(); Tp2Mine.Sound("flashsound",sound,null,Plugin.Tp2FlashGain.Value,Mathf.Max(0,(float)(Tp2Mine.Now-time)),false);
      Glow(from);
      // Only the owning client builds the full-screen frame overlay; other peers see just the
      // movement, sounds and light.
      if(!p.IsOwner)return;
      overlay=new GameObject("Tp2Frames",typeof(Canvas));
      Canvas c=overlay.GetComponent<Canvas>(); c.renderMode=RenderMode.ScreenSpaceOverlay; c.sortingOrder=short.MaxValue-6;
      GameObject f=new("Frame",typeof(RectTransform),typeof(RawImage));
      f.transform.SetParent(overlay.transform,false); RectTransform rt=f.GetComponent<RectTransform>();
      // Stretches the image over the whole screen. It starts hidden until the voice time.
      rt.anchorMin=Vector2.zero; rt.anchorMax=Vector2.one; rt.offsetMin=rt.offsetMax=Vector2.zero;
      frame=f.GetComponent<RawImage>(); frame.raycastTarget=false; frame.enabled=false;
    }
    /// <summary>
    /// Runs every frame and ends the sequence early if the player is gone, dead, not controlled, or
    /// the round is over.
    /// </summary>
    void LateUpdate() {
      if(player==null||player.isPlayerDead||!player.isPlayerControlled||!CardPunishments.InRound){
        Destroy(this);return;
      }
      float t=Mathf.Max(0,(float)(Tp2Mine.Now-start));
      // Re-applied every frame rather than only in Initialize.
      player.disableMoveInput=true; player.disableInteract=true; player.inSpecialInteractAnimation=true;
      ResetFall();
      if(t>=arrival&&!teleported){
        teleported=true;
        // Passing t-arrival offsets the sound when the frame that crosses arrival comes late.
        Tp2Mine.Sound("bell",player.transform.position+Vector3.up,player.transform,Plugin.Tp2BellGain.Value,t-arrival,false);
        player.isInsideFactory=false;
        player.isInElevator=player.isInHangarShipRoom=true;
        player.averageVelocity=0; player.velocityLastFrame=Vector3.zero;
        // Lands at the top of the arc, height above the destination, so the descent below starts
        // where the teleport left the player.
        player.TeleportPlayer(destination+Vector3.up*height,false,0,false,true);
        player.health=100; player.criticallyInjured=player.hasBeenCriticallyInjured=player.bleedingHeavily=false; player.sprintMeter=1;
        if(player.IsOwner){
          HUDManager.Instance.UpdateHealthUI(100,false); player.HealServerRpc();
          AudioReverbPresets presets=UnityEngine.Object.FindObjectOfType<AudioReverbPresets>();
          // Applies reverb preset 3 only when the array has at least four entries.
          if(presets!=null&&presets.audioPresets.Length>3)presets.audioPresets[3].ChangeAudioReverbForPlayer(player);
        }
        Tp2Mine.Sound("melody",player.transform.position+Vector3.up,player.transform,Plugin.Tp2MelodyGain.Value,t-arrival,false);
        Glow(destination+Vector3.up*height);
      }
      if(t>=voiceAt&&!voicePlayed){
        voicePlayed=true;
        if(player.IsOwner)Tp2Mine.Sound("ryouikitenkai",player.transform.position,player.transform,Plugin.Tp2VoiceGain.Value,t-voiceAt,true);
      }
      // Rise progress is t over arrival; fall progress is time since arrival over descent. For
      // example, with arrival=2 and t=1, u=0.5, SmoothStep gives 0.5, and the player sits half the
      // height above origin.
      float u=teleported?Mathf.Clamp01((t-arrival)/descent):Mathf.Clamp01(t/arrival);
      float e=Mathf.SmoothStep(0,1,u);
      player.transform.position=(teleported?destination:origin)+Vector3.up*height*(teleported?1-e:e);
      if(player.IsOwner){
        // The pitch goes from the starting pitch to -80 during the rise, then from -80 back to
        // level during the fall.
        float angle=teleported?Mathf.Lerp(-80,0,e):Mathf.Lerp(initialPitch,-80,e);
        CameraUp.SetValue(player,angle); OldCameraUp.SetValue(player,angle);
        player.gameplayCamera.transform.localRotation=Quaternion.Euler(angle,0,0);
        if(frame!=null){
          // Three frames each last frameTime starting at voiceAt. With frameTime=0.2 and
          // t=voiceAt+0.45, index is 2; before voiceAt or from index 3 on, the image is hidden.
          int index=(int)((t-voiceAt)/frameTime);
          frame.enabled=t>=voiceAt&&index>=0&&index<3&&Tp2Mine.Frames!=null;
          if(frame.enabled)frame.texture=Tp2Mine.Frames[index];
        }
      }
      // Ends once the descent is over. Only the server starts the reward coroutine, and Destroy
      // triggers the restore in OnDestroy.
      if(t>=arrival+descent){
        completed=true; player.sprintMeter=1;
        if(NetworkManager.Singleton.IsServer)
          ThrowRunner.Instance.StartCoroutine(Tp2Mine.Reward(destination));
        Plugin.Log.LogInfo("[RescueLandMine] Landed player="+player.actualClientId);
        Destroy(this);
      }
    }
    void ResetFall() {
      // Otherwise the body accumulates native fall damage and fall animation.
      player.fallValue=player.fallValueUncapped=0; player.takingFallDamage=player.isFallingFromJump=player.isFallingNoJump=false;
      player.averageVelocity=0; player.velocityLastFrame=Vector3.zero;
    }
    /// <summary>
    /// Flashes and adds a white point light one unit above the point that removes itself after 2
    /// seconds.
    /// </summary>
    static void Glow(Vector3 point) {
      ChompCall.Flash(point);
      GameObject glow=new("Tp2WhiteGlow"){transform={position=point+Vector3.up}};
      Light light=glow.AddComponent<Light>(); light.type=LightType.Point; light.color=Color.white; light.range=6; light.intensity=30;
      Destroy(glow,2);
    }
    /// <summary>
    /// Restores the saved input flags. The owner's camera goes level if the sequence completed,
    /// otherwise back to its starting pitch and rotation.
    /// </summary>
    void OnDestroy() {
      protection=false;
      if(overlay!=null)Destroy(overlay);
      if(player==null)return;
      player.disableMoveInput=oldMove; player.disableInteract=oldInteract; player.inSpecialInteractAnimation=oldSpecial;
      if(player.IsOwner&&player.gameplayCamera!=null){
        float angle=completed?0:initialPitch;
        CameraUp.SetValue(player,angle); OldCameraUp.SetValue(player,angle);
        player.gameplayCamera.transform.localRotation=completed?Quaternion.identity:originalCamera;
      }
    }
  }

  internal static class TpMine {
    const string Channel="galrorex.landmines.teleport.v1";
    static NetworkManager manager; static AudioClip clip;
    /// <summary>
    /// A manager that is not listening counts as none. The handler is unregistered from the old
    /// manager and registered on the new one only when the singleton changes.
    /// </summary>
    internal static void EnsureRegistered() {
      NetworkManager current=NetworkManager.Singleton;
      if(current!=null&&!current.IsListening)current=null;
      if(manager==current)return;
      if(manager!=null&&manager.CustomMessagingManager!=null)
        manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
      manager=current;
      if(manager!=null)
        manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel,Receive);
    }
    /// <summary>
    /// The generated clip is built first, so clip is set even if the ogg is missing or fails to
    /// load.
    /// </summary>
    internal static IEnumerator LoadAudio() {
      // Deterministic chime: 0.5s, 44.1kHz, rising from 350 Hz to ~1450 Hz.
      int rate=44100,samples=rate/2;
      float[] data=new float[samples];
      for(int i=0;i<samples;i++){
        float t=i/(float)rate;
        // The second sine is a half-wave envelope that fades the tone in and out, peaking at
        // amplitude 0.5 mid-clip.
        data[i]=Mathf.Sin(2*Mathf.PI*(350*t+1100*t*t))*Mathf.Sin(Mathf.PI*i/samples)*.5f;
      }
      clip=AudioClip.Create("TpLandMineFallback",samples,1,rate,false); clip.SetData(data,0);
      string path=Path.Combine(ResourcePack.Directory,"tplandmine.ogg");
      if(!File.Exists(path)){
        Plugin.Log.LogInfo("[TpMine] Using generated teleport sound; optional tplandmine.ogg not present.");
        yield break;
      }
      using UnityWebRequest request=UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri,AudioType.OGGVORBIS);
      yield return request.SendWebRequest();
      if(request.result==UnityWebRequest.Result.Success) {
        // The fallback is destroyed only when the ogg loaded, so the field is never left empty.
        UnityEngine.Object.Destroy(clip); clip=DownloadHandlerAudioClip.GetContent(request);
      }
      else Plugin.Log.LogWarning("[TpMine] Ogg failed; keeping fallback: "+request.error);
    }
    /// <summary>
    /// Server-only, and once per mine through TpTriggered. If no spot is found on the rolled side,
    /// the other side is tried and inside is flipped to match. The second Destination call runs
    /// only when the first fails.
    /// </summary>
    internal static void Activate(LorsaLio.Behaviours.CustomMine mine) {
      if(!mine.IsServer||mine.TpTriggered)return; mine.TpTriggered=true; EnsureRegistered();
      PlayerControllerB player=MineActivator.Resolve(mine);
      bool inside=ThrowNetwork.Roll(Plugin.TpInsideChance.Value);
      Vector3 destination;
      if(player==null||!Destination(inside,out destination)&&!Destination(inside=!inside,out destination)){
        Plugin.Log.LogError("[TpMine] No living target or valid teleport destination.");return;
      }
      Vector3 pumaPosition=Vector3.zero;
      // The Puma can only come with an outdoor teleport. If the first spot has no clear Puma
      // position, up to 20 other outdoor destinations are tried; otherwise the teleport goes ahead
      // alone.
      bool exteriorPuma=!inside&&ThrowNetwork.Roll(Plugin.TpPumaChance.Value);
      if(exteriorPuma){
        Vector3 forward=player.gameplayCamera!=null?player.gameplayCamera.transform.forward:player.transform.forward;
        bool found=OutdoorPuma.TryPosition(destination,forward,out pumaPosition);
        for(int attempt=0;!found&&attempt<20;attempt++){
          Vector3 alternate;
          if(Destination(false,out alternate)&&OutdoorPuma.TryPosition(alternate,forward,out pumaPosition)){
            destination=alternate;found=true;
          }
        }
        exteriorPuma=found;
        if(!found)Plugin.Log.LogWarning("[TpPuma] No clear exterior position or Puma prefab; teleport proceeds without Puma.");
      }
      Vector3 origin=mine.transform.position;
      // The server applies the teleport itself, because Receive ignores messages on the server.
      // Then it sends the same values to each other client.
      Apply(player.actualClientId,origin,destination,inside);
      if(manager!=null)foreach(ulong client in manager.ConnectedClientsIds) if(client!=manager.LocalClientId){
        // The write order (ulong, Vector3, Vector3, bool; 33 bytes, within 64) must match the
        // reads in Receive.
        using var writer=new FastBufferWriter(64,Allocator.Temp,-1);
        writer.WriteValueSafe(player.actualClientId); writer.WriteValueSafe(origin); writer.WriteValueSafe(destination); writer.WriteValueSafe(inside);
        manager.CustomMessagingManager.SendNamedMessage(Channel,client,writer);
      }
      Plugin.Log.LogInfo($"[TpMine] player={player.actualClientId}, inside={inside}, destination={destination}");
      if(exteriorPuma)ThrowRunner.Instance.StartCoroutine(OutdoorPuma.Spawn(player.actualClientId,destination,pumaPosition));
    }
    /// <summary>
    /// Makes up to 80 tries. Each picks a random tagged node, offsets it by up to 5 m, and snaps to
    /// NavMesh within 3 m. The spot is raised 0.08 and must leave a clear capsule from about 0.05
    /// to 1.85 above it. Returns false with a zero result if no nodes exist or every try fails.
    /// </summary>
    internal static bool Destination(bool inside,out Vector3 result) {
      result=Vector3.zero;
      GameObject[] nodes=GameObject.FindGameObjectsWithTag(inside?"AINode":"OutsideAINode");
      if(nodes.Length==0)return false;
      for(int attempt=0;attempt<80;attempt++){
        GameObject node=nodes[UnityEngine.Random.Range(0,nodes.Length)];
        Vector2 circle=UnityEngine.Random.insideUnitCircle*5;
        if(NavMesh.SamplePosition(node.transform.position+new Vector3(circle.x,0,circle.y),out NavMeshHit hit,3,NavMesh.AllAreas)){
          Vector3 candidate=hit.position+Vector3.up*.08f;
          if(!Physics.CheckCapsule(candidate+Vector3.up*.35f,candidate+Vector3.up*1.55f,.3f,StartOfRound.Instance.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore)){
            result=candidate; return true;
          }
        }
      }
      return false;
    }
    /// <summary>
    /// Accepts only messages from the server, and skips on the server itself since it already
    /// applied the teleport in Activate.
    /// </summary>
    static void Receive(ulong sender,FastBufferReader reader) {
      if(sender!=NetworkManager.ServerClientId||manager.IsServer)return;
      reader.ReadValueSafe(out ulong player);reader.ReadValueSafe(out Vector3 origin);
      reader.ReadValueSafe(out Vector3 destination);reader.ReadValueSafe(out bool inside);
      Apply(player,origin,destination,inside);
    }
    /// <summary>
    /// Runs on every peer. The chime plays at the origin through the mine prefab's mixer group when
    /// one exists, and its object is removed 0.2 s after the clip ends.
    /// </summary>
    static void Apply(ulong player,Vector3 origin,Vector3 destination,bool inside) {
      ChompCall.Flash(origin);
      TpScorch.Place(origin);
      if(clip!=null){
        GameObject soundObject=new("TpLandMineSound"){transform={position=origin}};
        AudioSource audio=soundObject.AddComponent<AudioSource>();
        audio.playOnAwake=false; audio.spatialBlend=1; audio.spatialize=false;
        audio.minDistance=2; audio.maxDistance=35; audio.rolloffMode=AudioRolloffMode.Linear; audio.dopplerLevel=0;
        AudioSource source=Plugin.customMinePrefab!=null?Plugin.customMinePrefab.GetComponentInChildren<AudioSource>(true):null;
        if(source!=null)audio.outputAudioMixerGroup=source.outputAudioMixerGroup;
        audio.PlayOneShot(clip,Plugin.TpVolume.Value); UnityEngine.Object.Destroy(soundObject,clip.length+.2f);
      }
      ThrowRunner.Instance.StartCoroutine(Teleport(player,destination,inside));
    }
    /// <summary>
    /// After 0.15 s, teleports the first living player with this client id. Only that player's
    /// owner switches reverb: preset 2 inside, preset 1 outside, if present.
    /// </summary>
    static IEnumerator Teleport(ulong id,Vector3 position,bool inside) {
      yield return new WaitForSeconds(.15f);
      if(StartOfRound.Instance==null)yield break;
      foreach(PlayerControllerB candidate in StartOfRound.Instance.allPlayerScripts){
        if(candidate==null||candidate.actualClientId!=id||candidate.isPlayerDead)continue;
        candidate.isInsideFactory=inside; candidate.isInElevator=candidate.isInHangarShipRoom=false;
        candidate.averageVelocity=0; candidate.velocityLastFrame=Vector3.zero;
        candidate.TeleportPlayer(position,false,0,false,true);
        if(!candidate.IsOwner)yield break;
        AudioReverbPresets presets=UnityEngine.Object.FindObjectOfType<AudioReverbPresets>();
        int index=inside?2:1;
        if(presets!=null&&presets.audioPresets.Length>index)presets.audioPresets[index].ChangeAudioReverbForPlayer(candidate);
        yield break;
      }
    }
  }

  internal static class TpScorch {
    static Material material;
    internal static void Place(Vector3 origin) {
      if(StartOfRound.Instance==null)return;
      // The ray starts 2 m above the origin and reaches 12 m, so it covers surfaces down to 10 m
      // below.
      RaycastHit[] hits=Physics.RaycastAll(origin+Vector3.up*2,Vector3.down,12,
        StartOfRound.Instance.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore);
      // RaycastAll results come in no set order, so they are sorted nearest first.
      Array.Sort(hits,(a,b)=>a.distance.CompareTo(b.distance));
      foreach(RaycastHit hit in hits){
        // Skips surfaces tilted more than 60 degrees from horizontal, along with grabbable items
        // below.
        if(Vector3.Dot(hit.normal,Vector3.up)<.5f)continue;
        if(hit.collider.GetComponentInParent<GrabbableObject>()!=null)continue;
        if(material==null&&!CreateMaterial()){
          Plugin.Log.LogWarning("[TpMine] Cannot create scorch decal: native decal material unavailable.");return;
        }
        GameObject decal=new("TpLandMineScorch");
        if(RoundManager.Instance!=null&&RoundManager.Instance.mapPropsContainer!=null)
          decal.transform.SetParent(RoundManager.Instance.mapPropsContainer.transform,true);
        // The projector sits 0.6 m off the surface and faces into it, so its 2 m depth spans the
        // surface. Only the first suitable hit gets a decal, which lasts 300 s.
        decal.transform.position=hit.point+hit.normal*.6f;
        decal.transform.rotation=Quaternion.LookRotation(-hit.normal);
        DecalProjector projector=decal.AddComponent<DecalProjector>();
        projector.material=material; projector.size=new(5,5,2); projector.fadeFactor=1; projector.drawDistance=80;
        UnityEngine.Object.Destroy(decal,300); return;
      }
    }
    /// <summary>
    /// Looks for a decal material in this order: the explosion prefab, the footprint decal, then
    /// any loaded projector with _BaseColorMap. It clones that material and gives it a generated
    /// round ash texture.
    /// </summary>
    static bool CreateMaterial() {
      DecalProjector source=null;
      if(StartOfRound.Instance.explosionPrefab!=null)
        source=StartOfRound.Instance.explosionPrefab.GetComponentInChildren<DecalProjector>(true);
      if(source==null&&StartOfRound.Instance.footprintDecal!=null)
        source=StartOfRound.Instance.footprintDecal.GetComponentInChildren<DecalProjector>(true);
      if(source==null)foreach(DecalProjector projector in Resources.FindObjectsOfTypeAll<DecalProjector>()){
        if(projector.material!=null&&projector.material.HasProperty("_BaseColorMap")){source=projector;break;}
      }
      if(source==null||source.material==null)return false;
      material=new Material(source.material); material.name="TpLandMineAshDecal";
      Texture2D texture=new(128,128,TextureFormat.RGBA32,false){wrapMode=TextureWrapMode.Clamp};
      Color[] pixels=new Color[128*128];
      for(int y=0;y<128;y++)for(int x=0;x<128;x++){
        // Pixel centres map to -1..1. The alpha is (0.95 - radius ± 0.1 noise) × 3, clamped. At
        // the centre this gives 1, scaled to 0.95. It reaches 1 again at radius 0.62 and fades to
        // 0 near radius 0.95, leaving a ragged edge.
        float nx=(x+.5f)/128*2-1,ny=(y+.5f)/128*2-1;
        float noise=Mathf.PerlinNoise(x*.13f,y*.13f);
        float radius=Mathf.Sqrt(nx*nx+ny*ny);
        float alpha=Mathf.Clamp01((.95f-radius+(noise-.5f)*.2f)*3);
        pixels[y*128+x]=new(.015f,.012f,.01f,alpha*.95f);
      }
      // Uploaded without mipmaps, and the CPU copy is released.
      texture.SetPixels(pixels); texture.Apply(false,true);
      // Each property is set only if the cloned shader has it.
      if(material.HasProperty("_BaseColorMap"))material.SetTexture("_BaseColorMap",texture);
      if(material.HasProperty("_BaseColor"))material.SetColor("_BaseColor",Color.white);
      if(material.HasProperty("_AffectAlbedo"))material.SetFloat("_AffectAlbedo",1);
      if(material.HasProperty("_DecalBlend"))material.SetFloat("_DecalBlend",1);
      return true;
    }
  }
}
