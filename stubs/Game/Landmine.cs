// Stand-in for the game's land mine (Landmine): pressed by a player or enemy on its trigger, detonates when left, and the shared explosion.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public partial class Landmine : NetworkBehaviour
{
    public bool hasExploded;
    private bool mineActivated = true;
    private bool localPlayerOnMine;
    private float pressMineDebounceTimer;
    public Animator mineAnimator;
    public AudioSource mineAudio;
    public AudioSource mineFarAudio;
    public AudioClip mineTrigger;
    public AudioClip minePress;
    public AudioClip mineDetonate;
    public AudioClip mineDetonateFar;
    public AudioClip mineDeactivate;
    public ParticleSystem explosionParticle;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (mineAudio == null) mineAudio = GetComponent<AudioSource>();
    }

    private void Update()
    {
        if (pressMineDebounceTimer > 0f) pressMineDebounceTimer -= Time.deltaTime;
    }

    private static PlayerControllerB LocalPlayer(Collider other)
    {
        PlayerControllerB player = other.GetComponent<PlayerControllerB>();
        if (player == null || GameNetworkManager.Instance == null || player != GameNetworkManager.Instance.localPlayerController) return null;
        return player.isPlayerDead ? null : player;
    }

    private static EnemyAI Enemy(Collider other)
    {
        EnemyAICollisionDetect detect = other.GetComponent<EnemyAICollisionDetect>();
        EnemyAI enemy = detect != null && detect.mainScript != null ? detect.mainScript : other.GetComponentInParent<EnemyAI>();
        return enemy != null && !enemy.isEnemyDead ? enemy : null;
    }

    /// <summary>An armed mine is pressed by the local player or an enemy stepping on it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        if (hasExploded || !mineActivated) return;
        if (LocalPlayer(other) != null)
        {
            localPlayerOnMine = true;
            Press();
        }
        else if (Enemy(other) != null)
        {
            Press();
        }
    }

    /// <summary>Plays the press clip, at most once per half second.</summary>
    private void Press()
    {
        if (pressMineDebounceTimer > 0f) return;
        pressMineDebounceTimer = 0.5f;
        if (mineAudio != null && minePress != null) mineAudio.PlayOneShot(minePress, 1f);
    }

    /// <summary>The stepping local player (or, on the server, an enemy) leaving an armed mine sets it off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerExit(Collider other)
    {
        if (hasExploded || !mineActivated) return;
        if (LocalPlayer(other) != null)
        {
            if (!localPlayerOnMine) return;
            localPlayerOnMine = false;
            TriggerMineOnLocalClientByExiting();
        }
        else if (Enemy(other) != null && IsServer)
        {
            TriggerMineOnLocalClientByExiting();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TriggerMineOnLocalClientByExiting()
    {
        if (!hasExploded) SetOffMineAnimation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetOffMineAnimation()
    {
        hasExploded = true;
        if (mineAudio != null && mineTrigger != null) mineAudio.PlayOneShot(mineTrigger, 1f);
        Detonate();
    }

    /// <summary>Plays the blast sound and particles and spawns the vanilla explosion one unit above the mine.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Detonate()
    {
        if (mineAudio != null && mineDetonate != null) mineAudio.PlayOneShot(mineDetonate, 1f);
        if (mineFarAudio != null && mineDetonateFar != null) mineFarAudio.PlayOneShot(mineDetonateFar, 1f);
        if (explosionParticle != null) explosionParticle.Play();
        SpawnExplosion(transform.position + Vector3.up, true, 5.7f, 6f);
    }

    /// <summary>Arms or disarms the mine on this client; disarming plays the deactivate clip.</summary>
    public void ToggleMineEnabledLocalClient(bool enabled)
    {
        if (mineActivated == enabled) return;
        mineActivated = enabled;
        if (!enabled && mineAudio != null && mineDeactivate != null) mineAudio.PlayOneShot(mineDeactivate, 1f);
    }

    /// <summary>
    /// Shows the explosion effect and hurts everyone around the point: players within killRange die,
    /// those within damageRange take nonLethalDamage; enemies within killRange die, those within
    /// damageRange take one hit.
    /// </summary>
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f,
        int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false)
    {
        if (spawnExplosionEffect)
        {
            GameObject prefab = overridePrefab != null ? overridePrefab : StartOfRound.Instance != null ? StartOfRound.Instance.explosionPrefab : null;
            if (prefab != null)
            {
                GameObject effect = Object.Instantiate(prefab, explosionPosition, Quaternion.identity);
                Object.Destroy(effect, 5f);
            }
        }
        if (StartOfRound.Instance != null)
        {
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
                Vector3 away = player.transform.position - explosionPosition;
                float distance = away.magnitude;
                if (distance < killRange)
                    player.KillPlayer(away.normalized * 20f, true, CauseOfDeath.Blast);
                else if (distance < damageRange)
                    player.DamagePlayer(nonLethalDamage, true, true, CauseOfDeath.Blast, 0, false, away.normalized * 10f);
            }
        }
        List<EnemyAI> enemies = new List<EnemyAI>(Object.FindObjectsOfType<EnemyAI>());
        foreach (EnemyAI enemy in enemies)
        {
            if (enemy == null || enemy.isEnemyDead) continue;
            float distance = Vector3.Distance(enemy.transform.position, explosionPosition);
            if (distance < killRange)
                enemy.HitEnemyOnLocalClient(Mathf.Max(1, enemy.enemyHP), explosionPosition - enemy.transform.position);
            else if (distance < damageRange)
                enemy.HitEnemyOnLocalClient(1, explosionPosition - enemy.transform.position);
        }
    }
}
