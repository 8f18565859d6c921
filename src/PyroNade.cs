/*
 * Flies a thrown grenade by hand instead of with a rigidbody, and explodes it on a damageable hit,
 * after a short fuse or at the end of its lifetime. Spawn builds the object, sets its launch
 * velocity and adds the optional spinning mesh, the spark trail and a point light. Update adds
 * gravity, then raycasts the step for this frame to decide whether the grenade explodes, bounces
 * or moves on. Explode uses the stored Def and explosion preset, then destroys the object.
 */
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

namespace PyroOverdrive {
    /// <summary>Custom world-space grenade for the extra launchers. Gravity, reflective bounce,
    /// impact fuse, on its own ParticleScriptExplosion preset.</summary>
    public class PyroNade : MonoBehaviour {
        Vector3 vel;
        /// <summary>
        /// life is the hard timeout in seconds; fuse only counts down once armed is set by the
        /// first bounce.
        /// </summary>
        float life = 3, fuse;
        bool armed;
        Def d;
        ParticleScriptExplosion pse;
        Transform owner, mesh;
        AudioMixerGroup grp;

        public static void Spawn(Vector3 pos, Vector3 dir, Mesh m, Material mat, Def d,
            ParticleScriptExplosion pse, Transform owner, AudioMixerGroup grp) {
            var n = new GameObject("PyroNade");
            n.transform.position = pos;
            n.transform.rotation = Quaternion.LookRotation(dir);        // mesh arc points out front
            var b = n.AddComponent<PyroNade>();
            // A forward dir gives about 24 units/s of launch speed with a small upward lift of
            // 1.5.
            b.vel = dir * 24 + Vector3.up * 1.5f;
            b.d = d;
            b.pse = pse;
            b.owner = owner;
            b.grp = grp;
            if (m != null) {
                var ch = new GameObject("PyroNadeMesh");
                ch.transform.SetParent(n.transform, false);
                ch.AddComponent<MeshFilter>().sharedMesh = m;
                ch.AddComponent<MeshRenderer>().sharedMaterial = mat;
                b.mesh = ch.transform;
            }
            var s = Fx.Sparks(n.transform, Vector3.zero, 80, .1f, .7f, .13f, .5f,
                new Color(1, .7f, .3f), new Color(.5f, .5f, .5f, .8f), -.05f);
            if (s != null) s.Play();
            var li = n.AddComponent<Light>();
            li.type = LightType.Point; li.color = new Color(1, .6f, .25f); li.range = 3.5f; li.intensity = 2.5f;
        }

        void Update() {
            float dt = Time.deltaTime;
            // Gravity is 9 units/s², added before the step so each frame's motion includes it.
            vel += Vector3.down * 9 * dt;
            Vector3 step = vel * dt;
            float dist = step.magnitude;
            bool bounced = false;
            // The ray reaches .06 past the step so surfaces just ahead are caught; the dist check
            // avoids dividing by a zero-length step.
            if (dist > .0001f && Physics.Raycast(transform.position, step / dist, out RaycastHit hit,
                    dist + .06f, ~0, QueryTriggerInteraction.Ignore)) {
                // Colliders under the owner and any player are skipped, so the grenade keeps its
                // full step and passes through them.
                bool mine = owner != null && hit.collider.transform.IsChildOf(owner);
                if (!mine && hit.collider.GetComponentInParent<PlayerAvatar>() == null &&
                    hit.collider.GetComponentInParent<PlayerController>() == null) {
                    var h = PyroUtil.Health(hit.collider);
                    // Explodes .05 back along the travel so the blast starts outside the hit
                    // surface.
                    if (h != null) { Explode(hit.point - (step / dist) * .05f); return; }
                    // Each bounce keeps 40% of the speed, e.g. 20 units/s becomes 8.
                    vel = Vector3.Reflect(vel, hit.normal) * .4f;
                    // Lifting .06 off the surface keeps the next ray from starting inside it.
                    transform.position = hit.point + hit.normal * .06f;
                    // Only the first bounce starts the .7 s fuse; later bounces don't reset it.
                    if (!armed) { armed = true; fuse = .7f; }
                    Fx.Sound(hit.point, Snd.Get("gl_click"), .6f, 2, 30, grp, 1.5f);
                    bounced = true;
                }
            }
            if (!bounced) transform.position += step;
            if (vel.sqrMagnitude > .01f) transform.rotation = Quaternion.LookRotation(vel);
            if (mesh != null) mesh.Rotate(0, 0, 900 * dt, Space.Self);

            life -= dt;
            if (armed) fuse -= dt;
            // Whichever runs out first, the lifetime or the armed fuse, detonates at the current
            // position.
            if (life <= 0 || (armed && fuse <= 0)) Explode(transform.position);
        }

        void Explode(Vector3 pos) {
            float harm = Plugin.DamageMult.Value;
            if (pse != null)
                Fx.Hide(pse.Spawn(pos, d.Size, (int)(d.Dmg * harm), (int)(d.EnemyDmg * harm), d.Force,
                    false, true, d.Shake, d.Inv));
            Snd.Boom(pos, d.Clip2, d.Pitch, d.SubV, d.Vol, d.Size, grp);
            Fx.Explode(pos, d, 1);
            PyroWave.Spawn(PyroUtil.Ground(pos) + Vector3.up * .08f, .5f, d.Size * 1.6f, .5f,
                new Color(1, .8f, .5f), .5f);
            Destroy(gameObject);
        }
    }
}
