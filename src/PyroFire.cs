/*
 * Creates a burning spot that sticks to a target transform, or stays put if there is none. It
 * shows sparks and an orange point light and deals burn damage once per second, up to five ticks,
 * through the shared ParticleScriptExplosion. The object destroys itself after 5.2 s.
 */
using UnityEngine;

namespace PyroOverdrive
{
    public class PyroFire : MonoBehaviour
    {
        private Transform target;

        private Vector3 local;

        private ParticleScriptExplosion pse;

        private float t;

        private int ticks;

        /// <summary>
        /// Call this instead of AddComponent, because target, pse and local must be set before the
        /// first Update.
        /// </summary>
        public static void Spawn(Vector3 pos, Transform target, ParticleScriptExplosion pse)
        {
            GameObject go = new GameObject("PyroFire");
            go.transform.position = pos;
            PyroFire pyroFire = go.AddComponent<PyroFire>();
            pyroFire.target = target;
            pyroFire.pse = pse;
            if (target != null)
            {
                // The offset is stored in the target's local space so the fire follows the
                // target's movement and rotation. With a null target the fire keeps its spawn
                // position.
                pyroFire.local = target.InverseTransformPoint(pos);
            }
            Fx.Sparks(go.transform, Vector3.zero, 45f, 0.3f, 1.2f, 0.25f, 0.6f, new Color(1f, 0.55f, 0.1f), new Color(1f, 0.85f, 0.3f), -0.4f).Play();
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.6f, 0.2f);
            light.range = 4f;
            light.intensity = 2.5f;
            // The 5.2 s lifetime leaves room for the fifth tick at about 5 s, since t only reaches
            // 1 s between ticks.
            Destroy(go, 5.2f);
        }

        private void Update()
        {
            if (target != null)
            {
                transform.position = target.TransformPoint(local);
            }
            t += Time.deltaTime;
            // Ticks run after each full second, for at most 5. With BurnDps 10 and DamageMult 1.5,
            // each tick deals (int)15.
            if (t < 1f || ticks >= 5)
            {
                return;
            }
            t = 0f;
            ticks++;
            if (pse != null)
            {
                pse.Spawn(transform.position, 0.9f, 3, (int)(Plugin.BurnDps.Value * Plugin.DamageMult.Value), 0f, hitable: false, ignoreCrouch: true, 0f, 0f);
            }
        }
    }
}
