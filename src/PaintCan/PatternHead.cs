using UnityEngine;

namespace PaintCan
{
    internal class PatternHead : MonoBehaviour
    {
        public SpriteRenderer head;
        public Sprite original;
        public Color baseColour;

        private HealthHandler health;

        public void LateUpdate()
        {
            if (head == null) return;
            if (health == null) health = head.GetComponentInParent<HealthHandler>();
            // Red while flashing from a hit, white otherwise.
            head.color = (health != null && health.sinceDamage < .1f) ? Color.red : Color.white;
            // The game's own damage colouring is switched off, with the pattern's
            // base colour as its start colour.
            foreach (SetColorWhenDamaged s in head.GetComponents<SetColorWhenDamaged>())
            {
                // This is repeated every frame, so damage colouring stays off even if it is turned
                // back on elsewhere.
                s.enabled = false;
                s.startColor = baseColour;
            }
        }

        public void Restore()
        {
            // Destroy takes effect at the end of the frame, so LateUpdate is stopped from switching
            // the damage colouring off again before then.
            enabled = false;
            if (head == null) return;
            if (original != null) head.sprite = original;
            // Damage colouring comes back for the plain head, as the pattern switched it off.
            foreach (SetColorWhenDamaged s in head.GetComponents<SetColorWhenDamaged>())
                s.enabled = true;
        }
    }
}
