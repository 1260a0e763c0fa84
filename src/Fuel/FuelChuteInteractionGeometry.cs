/*
 * Rebuilds the chute's interaction trigger as a square ring of four trigger boxes around a thin
 * throat plate, placed 0.1 above the root. Every existing collider is disabled first, then the
 * first five box colliders are reused or added, so repeat calls do not grow the count. The ring
 * closes exactly: the z segments at ±0.65 span x -0.76..0.76 and z 0.54..0.76, and the x segments
 * cover z -0.54..0.54. The 1.08-wide throat fills the inner opening. A kinematic, gravity-free
 * rigidbody is attached so the trigger colliders move with it.
 */
using UnityEngine;

namespace TelviVia.ShipSystems.Fuel
{
    internal static class FuelChuteInteractionGeometry
    {
        internal static void Configure(Transform root, InteractTrigger trigger)
        {
            trigger.transform.SetParent(root, false);
            trigger.transform.localPosition = new Vector3(0f, 0.1f, 0f);
            trigger.transform.localRotation = Quaternion.identity;
            trigger.transform.localScale = Vector3.one;
            trigger.gameObject.layer = FuelRuntimeUtility.InteractLayer;
            FuelRuntimeUtility.SetTagSafe(trigger.gameObject, "InteractTrigger");
            // Non-box colliders, and any boxes past the fifth, stay disabled because only indices
            // 0 to 4 are re-enabled below.
            foreach (Collider stale in trigger.GetComponents<Collider>())
                stale.enabled = false;

            var existingBoxes = trigger.GetComponents<BoxCollider>();
            for (int i = 0; i < 4; i++)
            {
                var segment = i < existingBoxes.Length
                    ? existingBoxes[i]
                    : trigger.gameObject.AddComponent<BoxCollider>();
                // Indices 0 and 1 are the front and back segments at z +0.65 and -0.65. Indices 2
                // and 3 are the side segments at x +0.65 and -0.65.
                bool lateral = i >= 2;
                float offset = i % 2 == 0 ? 0.65f : -0.65f;
                segment.center = lateral ? new Vector3(offset, 0f, 0f) : new Vector3(0f, 0f, offset);
                segment.size = lateral ? new Vector3(0.22f, 0.18f, 1.08f) : new Vector3(1.52f, 0.18f, 0.22f);
                segment.isTrigger = true;
                segment.enabled = true;
            }
            var throat = existingBoxes.Length > 4 ? existingBoxes[4] : trigger.gameObject.AddComponent<BoxCollider>();
            throat.center = new Vector3(0f, -0.062f, 0f);
            throat.size = new Vector3(1.08f, 0.006f, 1.08f);
            throat.isTrigger = true;
            throat.enabled = true;

            var body = trigger.GetComponent<Rigidbody>();
            if (body == null) body = trigger.gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
        }
    }
}
