/*
 * Plays one of two crackle sounds once on start. After a 0.3 s delay it emits white-to-gold streak
 * bursts at random points within radius r, one every 0.03–0.09 s, and destroys its GameObject on
 * the 14th burst.
 */
using UnityEngine;

namespace PyroOverdrive
{
    public class PyroCrackle : MonoBehaviour
    {
        public float r = 1f;

        private float t;

        private float next;

        private int n;

        private void Start()
        {
            Fx.Sound(transform.position, Snd.Get((Random.value < 0.5f) ? "crackle_1" : "crackle_2"), 0.8f, 3f, 70f, Fx.Grp, Random.Range(0.95f, 1.1f));
        }

        private void Update()
        {
            t += Time.deltaTime;
            // The burst countdown only runs after the 0.3 s delay. Since next starts at zero, the
            // first burst fires on the first frame past the delay.
            if (t >= 0.3f)
            {
                next -= Time.deltaTime;
                if (next <= 0f)
                {
                    next = Random.Range(0.03f, 0.09f);
                    Fx.Streaks(transform.position + Random.insideUnitSphere * r, Color.white, new Color(1f, 0.85f, 0.4f), 6, 3f, 0.25f, 0.5f);
                    n++;
                    if (n >= 14)
                    {
                        Destroy(gameObject);
                    }
                }
            }
        }
    }
}
