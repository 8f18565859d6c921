using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PyroOverdrive
{
    /// <summary>
    /// Every 0.25 s it refreshes 0.6 s effects, so they overlap while the zone lasts and lapse
    /// within about 0.6 s after someone leaves or the zone ends.
    /// </summary>
    public class PyroSmokeZone : MonoBehaviour
    {
        public float life = 30f;

        private float tick;

        private readonly List<string> hidden = new List<string>();

        private static FieldInfo noVisionField;

        /// <summary>
        /// Reads EnemyDirector's "debugNoVision" list by reflection, caching the field; returns
        /// null when the director or field is absent, and callers then skip the list.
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
            if (!(noVisionField != null))
            {
                return null;
            }
            return noVisionField.GetValue(EnemyDirector.instance) as IList;
        }

        private static bool Inside(PlayerAvatar pa, Vector3 c)
        {
            // 56 squared units is a radius of about 7.5.
            return (((pa.playerTransform != null) ? pa.playerTransform.position : pa.transform.position) - c).sqrMagnitude < 56f;
        }

        private void Update()
        {
            life -= Time.deltaTime;
            if (life <= 0f)
            {
                Release();
                // Disabled, not destroyed; if the object is destroyed later, OnDestroy's Release
                // finds hidden already empty.
                base.enabled = false;
                return;
            }
            tick -= Time.deltaTime;
            if (!(tick > 0f))
            {
                tick = 0.25f;
                Vector3 position = base.transform.position;
                PlayerAvatar playerAvatarLocal = SemiFunc.PlayerAvatarLocal();
                // Every client shields only its own local player; the enemy and vision changes
                // below run only on the master or in singleplayer.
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
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    return;
                }
                IList list = NoVision();
                List<PlayerAvatar> list2 = SemiFunc.PlayerGetAll();
                for (int i = 0; i < list2.Count; i++)
                {
                    PlayerAvatar playerAvatar = list2[i];
                    if (!(playerAvatar == null))
                    {
                        string text = SemiFunc.PlayerGetSteamID(playerAvatar);
                        if (Inside(playerAvatar, position))
                        {
                            playerAvatar.OverrideDisableEnemyInvestigate(0.6f);
                            // hidden records only ids this zone added, so leaving or expiry never
                            // removes an id that was already on the list.
                            if (list != null && text != null && !list.Contains(text))
                            {
                                list.Add(text);
                                hidden.Add(text);
                            }
                        }
                        else if (text != null && hidden.Contains(text))
                        {
                            hidden.Remove(text);
                            if (list != null)
                            {
                                list.Remove(text);
                            }
                        }
                    }
                }
                if (!(EnemyDirector.instance == null) && EnemyDirector.instance.enemiesSpawned != null)
                {
                    foreach (EnemyParent item in EnemyDirector.instance.enemiesSpawned)
                    {
                        if (!(item == null))
                        {
                            Enemy componentInChildren = item.GetComponentInChildren<Enemy>(includeInactive: true);
                            if (!(componentInChildren == null))
                            {
                                EnemyRigidbody componentInChildren2 = item.GetComponentInChildren<EnemyRigidbody>(includeInactive: true);
                                Vector3 vector = ((componentInChildren2 != null) ? componentInChildren2.transform.position : componentInChildren.transform.position);
                                // Enemies within about 9.5 units (90 squared) lose chase and
                                // vision, a wider ring than the player radius.
                                if (!((vector - position).sqrMagnitude > 90f))
                                {
                                    componentInChildren.DisableChase(0.6f);
                                    EnemyVision componentInChildren3 = item.GetComponentInChildren<EnemyVision>(includeInactive: true);
                                    if (componentInChildren3 != null)
                                    {
                                        componentInChildren3.DisableVision(0.6f);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void Release()
        {
            IList list = NoVision();
            if (list != null)
            {
                for (int i = 0; i < hidden.Count; i++)
                {
                    list.Remove(hidden[i]);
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
