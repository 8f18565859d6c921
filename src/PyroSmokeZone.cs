/*
 * Turns a spot into a smoke cloud for life seconds. Every 0.25 s it may make the local player
 * briefly invincible inside the cloud. On the master client or in singleplayer it also hides
 * players inside from enemies and blinds and stops the chase of enemies near the cloud. Players
 * hidden by this zone are added to the EnemyDirector's debugNoVision list by Steam ID. They are
 * removed again when they step out, when the zone's life ends, or when it is destroyed. Effects
 * last 0.6 s, longer than the 0.25 s tick, so they stay on without gaps while the condition holds.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PyroOverdrive
{
    public class PyroSmokeZone : MonoBehaviour
    {
        public float life = 30f;

        private float tick;

        /// <summary>
        /// Holds only the Steam IDs this zone itself added to debugNoVision, so Release never
        /// removes entries added elsewhere.
        /// </summary>
        private readonly List<string> hidden = new List<string>();

        private static FieldInfo noVisionField;

        /// <summary>
        /// Reads the debugNoVision list by reflection and caches the FieldInfo in a static field.
        /// It returns null if there is no director, the field does not exist, or the value is not
        /// an IList.
        /// </summary>
        private static IList NoVision()
        {
            if (EnemyDirector.instance == null)
            {
                return null;
            }
            if (noVisionField == null)
            {
                noVisionField = typeof(EnemyDirector).GetField("debugNoVision", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            if (noVisionField == null)
            {
                return null;
            }
            return noVisionField.GetValue(EnemyDirector.instance) as IList;
        }

        private static bool Inside(PlayerAvatar pa, Vector3 c)
        {
            // The position is checked against a squared distance, so 56 is a radius of about 7.48
            // units. The player transform is used when it is set, otherwise the avatar's own
            // transform.
            return (((pa.playerTransform != null) ? pa.playerTransform.position : pa.transform.position) - c).sqrMagnitude < 56f;
        }

        private void Update()
        {
            life -= Time.deltaTime;
            if (life <= 0f)
            {
                Release();
                // Disabling the component stops the ticks but keeps the GameObject. Because
                // Release empties hidden, the later OnDestroy call finds nothing left to remove.
                enabled = false;
                return;
            }
            tick -= Time.deltaTime;
            if (tick <= 0f)
            {
                tick = 0.25f;
                Vector3 position = transform.position;
                PlayerAvatar playerAvatarLocal = SemiFunc.PlayerAvatarLocal();
                // Invincibility runs on every client, but only for that client's own player. The
                // PlayerHealth lookup tries children first, including inactive ones, and then
                // parents.
                if (Plugin.SmokeInvincible.Value && playerAvatarLocal != null && Inside(playerAvatarLocal, position))
                {
                    PlayerHealth playerHealth = playerAvatarLocal.GetComponentInChildren<PlayerHealth>(includeInactive: true);
                    if (playerHealth == null)
                    {
                        playerHealth = playerAvatarLocal.GetComponentInParent<PlayerHealth>();
                    }
                    if (playerHealth != null)
                    {
                        playerHealth.InvincibleSet(0.6f);
                    }
                }
                // Clients other than the master stop here, so the enemy-facing changes below run
                // only on the master client or in singleplayer.
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    return;
                }
                IList noVision = NoVision();
                List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
                for (int i = 0; i < players.Count; i++)
                {
                    PlayerAvatar playerAvatar = players[i];
                    if (playerAvatar != null)
                    {
                        string steamId = SemiFunc.PlayerGetSteamID(playerAvatar);
                        if (Inside(playerAvatar, position))
                        {
                            playerAvatar.OverrideDisableEnemyInvestigate(0.6f);
                            // IDs already in the list, possibly added by another zone, are not
                            // tracked here, so this zone never removes them.
                            if (noVision != null && steamId != null && !noVision.Contains(steamId))
                            {
                                noVision.Add(steamId);
                                hidden.Add(steamId);
                            }
                        }
                        else if (steamId != null && hidden.Contains(steamId))
                        {
                            // Only IDs this zone added are removed when their player leaves the
                            // radius.
                            hidden.Remove(steamId);
                            if (noVision != null)
                            {
                                noVision.Remove(steamId);
                            }
                        }
                    }
                }
                if (EnemyDirector.instance != null && EnemyDirector.instance.enemiesSpawned != null)
                {
                    foreach (EnemyParent enemyParent in EnemyDirector.instance.enemiesSpawned)
                    {
                        if (enemyParent != null)
                        {
                            Enemy enemy = enemyParent.GetComponentInChildren<Enemy>(includeInactive: true);
                            if (enemy != null)
                            {
                                EnemyRigidbody enemyRigidbody = enemyParent.GetComponentInChildren<EnemyRigidbody>(includeInactive: true);
                                // The enemy's rigidbody position is preferred over its root
                                // transform.
                                Vector3 enemyPosition = (enemyRigidbody != null) ? enemyRigidbody.transform.position : enemy.transform.position;
                                // Enemies within about 9.49 units (√90) lose chase and vision, a
                                // larger radius than the player one.
                                if ((enemyPosition - position).sqrMagnitude <= 90f)
                                {
                                    enemy.DisableChase(0.6f);
                                    EnemyVision enemyVision = enemyParent.GetComponentInChildren<EnemyVision>(includeInactive: true);
                                    if (enemyVision != null)
                                    {
                                        enemyVision.DisableVision(0.6f);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes every ID this zone added, even if its player never left, then forgets them. It
        /// can run twice without harm because the list is cleared.
        /// </summary>
        private void Release()
        {
            IList noVision = NoVision();
            if (noVision != null)
            {
                for (int i = 0; i < hidden.Count; i++)
                {
                    noVision.Remove(hidden[i]);
                }
            }
            hidden.Clear();
        }

        private void OnDestroy()
        {
            Release();
        }
    }
}
