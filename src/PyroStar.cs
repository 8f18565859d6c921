/*
 * Launches a projectile star that falls under gravity, casts a ray along each frame's step, and
 * explodes on a hit or when its life runs out. Mode sets speed and gravity: 22/3 for mode 1, 17/5
 * for mode 2, and 11/6 otherwise. Modes 0 and 3 can bounce off downward-facing surfaces up to two
 * times. The explosion deals damage through the given ParticleScriptExplosion using the Def values
 * scaled by DamageMult. Its sound and visuals depend on the mode, and mode 1 also leaves a
 * PyroFire at the impact point.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace PyroOverdrive
{
    public class PyroStar : MonoBehaviour
    {
        private Vector3 vel;

        private float life;

        private float grav;

        private int mode;

        private int bounces;

        private Color col;

        private ParticleScriptExplosion pse;

        private Def d;

        private Transform owner;

        private AudioMixerGroup grp;

        /// <summary>
        /// dir is multiplied by the mode's speed, so its length scales the launch speed.
        /// </summary>
        public static void Spawn(Vector3 pos, Vector3 dir, Color c, int mode, float life, ParticleScriptExplosion pse, Def d, Transform owner, AudioMixerGroup grp)
        {
            GameObject go = new GameObject("PyroStar");
            go.transform.position = pos;
            PyroStar pyroStar = go.AddComponent<PyroStar>();
            pyroStar.vel = dir * ((mode == 2) ? 17f : ((mode == 1) ? 22f : 11f));
            pyroStar.life = life;
            pyroStar.grav = ((mode == 2) ? 5f : ((mode == 1) ? 3f : 6f));
            pyroStar.mode = mode;
            pyroStar.col = c;
            pyroStar.pse = pse;
            pyroStar.d = d;
            pyroStar.owner = owner;
            pyroStar.grp = grp;
            // A mode 2 star with Xfx gets scale 2 × 1.7 = 3.4, giving a 13.6 range and 10.2
            // intensity light.
            float scale = ((mode == 2) ? 2f : 1f) * ((d != null && d.Xfx > 0) ? 1.7f : 1f);
            Fx.Sparks(go.transform, Vector3.zero, 90f * scale, 0.1f, 0.6f, 0.18f * scale, 0.35f, c, Color.white, 0.2f).Play();
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = c;
            light.range = 4f * scale;
            light.intensity = 3f * scale;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            vel += Vector3.down * grav * dt;
            Vector3 step = vel * dt;
            float dist = step.magnitude;
            // The ray reaches 0.05 past the step to catch surfaces right at the end of the frame's
            // move. Colliders under the owner are ignored so the star does not hit whoever fired
            // it.
            if (dist > 0.0001f && Physics.Raycast(transform.position, step / dist, out var hitInfo, dist + 0.05f, -1, QueryTriggerInteraction.Ignore) && (owner == null || !hitInfo.collider.transform.IsChildOf(owner)))
            {
                // normal.y < -0.5 selects surfaces facing down, such as ceilings. There the star
                // bounces back at half speed.
                if ((mode == 0 || mode == 3) && bounces < 2 && hitInfo.normal.y < -0.5f)
                {
                    vel = Vector3.Reflect(vel, hitInfo.normal) * 0.5f;
                    bounces++;
                    // The star is nudged 0.05 off the surface so next frame's ray does not start
                    // inside it.
                    transform.position = hitInfo.point + hitInfo.normal * 0.05f;
                }
                else
                {
                    // The explosion is placed 0.05 before the hit point, on the star's side of the
                    // surface.
                    Explode(hitInfo.point - step / dist * 0.05f, hitInfo.collider.transform);
                }
            }
            else
            {
                transform.position += step;
                life -= dt;
                if (life <= 0f)
                {
                    Explode(transform.position, null);
                }
            }
        }

        private void Explode(Vector3 pos, Transform hitT)
        {
            float mult = Plugin.DamageMult.Value;
            if (pse != null)
            {
                // Without a pse no damage is dealt, but sounds and visuals still play.
                Fx.Hide(pse.Spawn(pos, d.Size, (int)(d.Dmg * mult), (int)(d.EnemyDmg * mult), d.Force, hitable: false, ignoreCrouch: true, d.Shake, d.Inv));
            }
            if (mode == 2)
            {
                Snd.Boom(pos, d.Clip2, d.Pitch, d.SubV, d.Vol, d.Size, grp);
                Fx.Explode(pos, d, 1f, 0, col);
            }
            else
            {
                // Pitch changes with where the star explodes, from 0.9 to 1.15 times d.Pitch, so
                // neighbouring stars sound different.
                Fx.Sound(pos, Snd.Get(d.Clip2), 1f, 5f, 90f, grp, d.Pitch * (0.9f + 0.25f * Mathf.Abs(Mathf.Sin(pos.x * 3.1f + pos.z * 1.7f))));
                // Mode 3 uses the full explosion scale, while modes 0 and 1 use 0.45.
                Fx.Explode(pos, d, (mode == 3) ? 1f : 0.45f, 0, col);
            }
            // Mode 2 already uses the full boom, so it gets none of these extra stars or flash.
            if (d.Xfx > 0 && mode != 2)
            {
                Fx.Stars(pos, col, Color.white, 45, 4f + d.Size * 0.4f, 1.3f, 0.35f, 0.3f, 0.3f);
                Fx.Flash(pos, col, 6f + d.Size, 10f);
            }
            if (mode == 1)
            {
                // The fire sticks to the hit transform, or stays at pos when the star timed out in
                // the air.
                PyroFire.Spawn(pos, hitT, pse);
            }
            Destroy(gameObject);
        }
    }
}
