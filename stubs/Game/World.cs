// Stand-in for the game's world pieces: dead bodies, weather, hazards, doors, reverb zones, the causes of death, and the DunGen namespace.
using GameNetcodeStuff;
using UnityEngine;

public enum CauseOfDeath
{
    Unknown,
    Bludgeoning,
    Gravity,
    Blast,
    Suffocation,
    Crushing,
    Electrocution
}

/// <summary>A player's body, spawned by KillPlayer.</summary>
public partial class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public CauseOfDeath causeOfDeath;
    public Rigidbody[] bodyParts = new Rigidbody[0];
    /// <summary>The velocity the body was given at death.</summary>
    public Vector3 velocity;
}

/// <summary>Storm weather, with its lightning strike sounds.</summary>
public partial class StormyWeather : MonoBehaviour
{
    public AudioClip[] strikeSFX = new AudioClip[0];
}

/// <summary>A volume that kills the local player (a pit); src only looks for it.</summary>
public partial class KillLocalPlayer : MonoBehaviour
{
}

/// <summary>A quicksand or water volume; src only looks for it.</summary>
public partial class QuicksandTrigger : MonoBehaviour
{
}

/// <summary>A facility door; src only looks for it.</summary>
public partial class DoorLock : MonoBehaviour
{
}

/// <summary>The ship's hangar door; src only looks for it.</summary>
public partial class HangarShipDoor : MonoBehaviour
{
}

/// <summary>The level's reverb zones, by index.</summary>
public partial class AudioReverbPresets : MonoBehaviour
{
    public AudioReverbTrigger[] audioPresets = new AudioReverbTrigger[0];
}

/// <summary>A reverb zone; entering it makes it the player's current reverb.</summary>
public partial class AudioReverbTrigger : MonoBehaviour
{
    public void ChangeAudioReverbForPlayer(PlayerControllerB pScript)
    {
        if (pScript != null) pScript.currentAudioTrigger = this;
    }
}

namespace DunGen
{
    /// <summary>A generated interior.</summary>
    public partial class Dungeon : MonoBehaviour
    {
    }
}
