/*
 * Paints the chosen ship renderers on this machine by swapping their shared materials for cached
 * painted clones, and undoes the swap. Each Apply is a mark-and-sweep pass. It resets the Seen
 * flags on its renderer snapshots and, through BeginReconcile, the Referenced flags on the cache's
 * sources. It then visits the vanilla target renderers and every MeshRenderer under the layout
 * roots. Renderers that were not visited get their originals back, and EndReconcile then destroys
 * clones whose originals were not painted this pass.
 */
using System.Collections.Generic;
using UnityEngine;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Upgrades.PaintJobs
{
    // Painted clones per original material and scheme, with a map back to each clone's original.
    internal sealed class PaintMaterialCache
    {
        /// <summary>
        /// One entry per paintable original: its family, one clone slot per scheme indexed by level
        /// minus FirstPaintedLevel, and the mark used by the sweep.
        /// </summary>
        private sealed class Source
        {
            internal readonly PaintMaterialFamily Family;
            internal readonly Material[] Schemes = new Material[ShipPaintScheme.PaintedSchemeCount];
            internal bool Referenced;

            internal Source(PaintMaterialFamily family)
            {
                Family = family;
            }
        }

        private readonly PaintJobMaterials _donors = new PaintJobMaterials();
        /// <summary>
        /// Only originals whose FamilyOf is not None become keys here.
        /// </summary>
        private readonly Dictionary<Material, Source> _sources = new Dictionary<Material, Source>();
        /// <summary>
        /// Maps each clone to its original and is kept in step with Source.Schemes, so any live
        /// clone can be traced back.
        /// </summary>
        private readonly Dictionary<Material, Material> _originals = new Dictionary<Material, Material>();
        /// <summary>
        /// Scratch list, so the sweep never removes from _sources while enumerating it.
        /// </summary>
        private readonly List<Material> _unused = new List<Material>();

        /// <summary>
        /// Returns the original for a known clone and the material itself otherwise, null included;
        /// it is a no-op on originals, so callers can pass any slot.
        /// </summary>
        internal Material OriginalOf(Material material)
        {
            return (object)material == null || !_originals.TryGetValue(material, out Material original)
                ? material
                : original;
        }

        /// <summary>
        /// Must come before the Paint calls of a pass; EndReconcile then drops every source that no
        /// Paint call marked.
        /// </summary>
        internal void BeginReconcile()
        {
            foreach (Source source in _sources.Values)
            {
                source.Referenced = false;
            }
        }

        /// <summary>
        /// Expects an original, so callers run OriginalOf first. Returns a clone for a paintable
        /// original whose scheme loaded, and the original otherwise. Example: HangarShipFloor at
        /// level 5 is Metal at index 3; the first call clones it with the forest-green metal donor,
        /// and later calls return that same clone.
        /// </summary>
        internal Material Paint(Material original, int level)
        {
            if (original == null)
            {
                return original;
            }

            // Non-paintable materials are not cached, so FamilyOf runs again for them on every
            // call.
            if (!_sources.TryGetValue(original, out Source source))
            {
                PaintMaterialFamily family = PaintJobMaterials.FamilyOf(original);
                if (family == PaintMaterialFamily.None)
                {
                    return original;
                }
                source = new Source(family);
                _sources.Add(original, source);
            }
            // Marked even when no donor turns out to be available, so the source survives this
            // pass's sweep.
            source.Referenced = true;

            int index = level - ShipPaintScheme.FirstPaintedLevel;
            Material painted = source.Schemes[index];
            if (painted != null)
            {
                return painted;
            }

            Material donor = _donors.Get(level, source.Family);
            // The donor load is tried only once per scheme, so a scheme that failed keeps
            // returning the original here.
            if (donor == null)
            {
                return original;
            }

            // Reaching this point with a non-null reference means Unity's operator reported the
            // old clone as destroyed; its stale map entry is dropped before a new clone takes the
            // slot.
            if ((object)painted != null)
            {
                _originals.Remove(painted);
            }

            painted = PaintJobMaterials.Clone(original, donor, level);
            source.Schemes[index] = painted;
            _originals.Add(painted, original);
            return painted;
        }

        internal void EndReconcile()
        {
            _unused.Clear();
            foreach (KeyValuePair<Material, Source> entry in _sources)
            {
                // Unity's null test also catches originals that have been destroyed.
                if (entry.Key == null || !entry.Value.Referenced)
                {
                    _unused.Add(entry.Key);
                }
            }
            for (int index = 0; index < _unused.Count; index++)
            {
                Material original = _unused[index];
                // The collected keys are still present, so the indexer cannot miss.
                DestroyClones(_sources[original]);
                _sources.Remove(original);
            }
            _unused.Clear();
        }

        /// <summary>
        /// Destroys every clone and forgets every original; used when the paint job is removed.
        /// </summary>
        internal void Clear()
        {
            foreach (Source source in _sources.Values)
            {
                DestroyClones(source);
            }
            _sources.Clear();
            _originals.Clear();
            _unused.Clear();
        }

        private void DestroyClones(Source source)
        {
            for (int index = 0; index < source.Schemes.Length; index++)
            {
                Material painted = source.Schemes[index];
                // The reference check skips empty slots, while a destroyed clone still has its map
                // entry removed below.
                if ((object)painted == null)
                {
                    continue;
                }
                _originals.Remove(painted);
                // Only clones that are still alive are destroyed.
                if (painted != null)
                {
                    Object.Destroy(painted);
                }
            }
        }
    }

    // Swaps the selected ship surfaces to painted clones on this machine and restores the
    // originals when the paint job is removed.
    internal sealed class PaintJobsEffect : IRefitEffect
    {
        /// <summary>
        /// Per-renderer state: the array last written to sharedMaterials, reused between passes,
        /// and the sweep mark.
        /// </summary>
        private sealed class Snapshot
        {
            internal Material[] Applied;
            internal bool Seen;

            internal Snapshot(int count)
            {
                Applied = new Material[count];
            }
        }
        private readonly PaintMaterialCache _materials = new PaintMaterialCache();
        private readonly Dictionary<Renderer, Snapshot> _snapshots = new Dictionary<Renderer, Snapshot>();
        /// <summary>
        /// _removed, _layoutRenderers and _live are scratch lists reused on every pass and cleared
        /// after use.
        /// </summary>
        private readonly List<Renderer> _removed = new List<Renderer>();
        private readonly List<MeshRenderer> _layoutRenderers = new List<MeshRenderer>();
        private readonly List<Material> _live = new List<Material>();

        /// <summary>
        /// Looked up with Transform.Find on the ship root; only the MeshRenderer on each object
        /// found is reconciled.
        /// </summary>
        private static readonly string[] VanillaTargets =
        {
            "ShipInside", "ShipHull", "ShipRails", "ShipRailPosts",
            "CatwalkShip", "CatwalkRailLining", "CatwalkRailLiningB"
        };
        /// <summary>
        /// Direct children of the ship with these names have every MeshRenderer beneath them
        /// reconciled, inactive ones included.
        /// </summary>
        private static readonly string[] LayoutRoots = { "ShipBoth_MITEZO", "AltShip_MITEZO", "wall_left", "wall_right" };

        public ShipUpgradeId Id => ShipUpgradeId.PaintJobs;

        public void Apply(int level, RefitEffectContext context)
        {
            // Without a ship root the applied level is reported as 0.
            Transform ship = context.ShipRoot;
            // Listeners are told before any material work, so they see the new level even when
            // painting is then skipped.
            ShipPaintScheme.NotifyApplied(ship == null ? 0 : level);
            // Levels below 2 or above 8, or a missing ship, undo everything; for example, level 1
            // restores all renderers and destroys all clones.
            if (level < ShipPaintScheme.FirstPaintedLevel || level > ShipPaintScheme.MaxLevel || ship == null)
            {
                Remove();
                return;
            }

            _materials.BeginReconcile();
            foreach (Snapshot snapshot in _snapshots.Values)
            {
                snapshot.Seen = false;
            }
            for (int index = 0; index < VanillaTargets.Length; index++)
            {
                // A target that is not found is skipped; visiting the same renderer twice is
                // harmless because Reconcile maps clones back before painting.
                Transform target = ship.Find(VanillaTargets[index]);
                if (target != null)
                {
                    Reconcile(target.GetComponent<MeshRenderer>(), level);
                }
            }
            for (int index = 0; index < ship.childCount; index++)
            {
                Transform child = ship.GetChild(index);
                string name = child.name;
                bool layout = false;
                for (int rootIndex = 0; rootIndex < LayoutRoots.Length; rootIndex++)
                {
                    if (name == LayoutRoots[rootIndex])
                    {
                        layout = true;
                        break;
                    }
                }
                if (!layout)
                {
                    continue;
                }
                _layoutRenderers.Clear();
                // Passing true includes inactive objects, and the list is filled in place.
                child.GetComponentsInChildren(true, _layoutRenderers);
                for (int rendererIndex = 0; rendererIndex < _layoutRenderers.Count; rendererIndex++)
                {
                    Reconcile(_layoutRenderers[rendererIndex], level);
                }
            }
            _layoutRenderers.Clear();

            _removed.Clear();
            foreach (KeyValuePair<Renderer, Snapshot> entry in _snapshots)
            {
                // Snapshots whose renderer was destroyed or not visited this pass are restored and
                // then dropped.
                if (entry.Key == null || !entry.Value.Seen)
                {
                    RestoreOwnedMaterials(entry.Key, entry.Value);
                    _removed.Add(entry.Key);
                }
            }
            for (int index = 0; index < _removed.Count; index++)
            {
                _snapshots.Remove(_removed[index]);
            }
            _removed.Clear();
            // Runs after the restores above, because RestoreOwnedMaterials needs the
            // clone-to-original map that destroying clones empties.
            _materials.EndReconcile();
        }

        /// <summary>
        /// Brings one renderer to the given level. Example: a slot holding the level-3 hull clone
        /// maps back to its original, and at level 6 Paint returns the level-6 clone, so that slot
        /// changes and the array is written.
        /// </summary>
        private void Reconcile(Renderer renderer, int level)
        {
            if (renderer == null)
            {
                return;
            }

            _live.Clear();
            renderer.GetSharedMaterials(_live);
            bool paintable = false;
            for (int index = 0; index < _live.Count; index++)
            {
                // Slots are tested through OriginalOf, so an already painted renderer still counts
                // as paintable.
                if (PaintJobMaterials.FamilyOf(_materials.OriginalOf(_live[index])) != PaintMaterialFamily.None)
                {
                    paintable = true;
                    break;
                }
            }
            if (!paintable)
            {
                // A renderer that was painted but has no paintable slots left gets any remaining
                // clones swapped back and loses its snapshot.
                if (_snapshots.TryGetValue(renderer, out Snapshot stale))
                {
                    RestoreOwnedMaterials(renderer, stale);
                }
                _snapshots.Remove(renderer);
                _live.Clear();
                return;
            }

            if (!_snapshots.TryGetValue(renderer, out Snapshot snapshot))
            {
                snapshot = new Snapshot(_live.Count);
                _snapshots.Add(renderer, snapshot);
            }
            else if (snapshot.Applied.Length != _live.Count)
            {
                // Resized when the renderer's slot count has changed since the last pass.
                snapshot.Applied = new Material[_live.Count];
            }
            snapshot.Seen = true;

            // Mixed-material renderers only replace painted slots.
            bool changed = false;
            for (int index = 0; index < _live.Count; index++)
            {
                Material original = _materials.OriginalOf(_live[index]);
                // Non-paintable slots come back unchanged, so mixed renderers keep their other
                // materials.
                Material combined = _materials.Paint(original, level);
                snapshot.Applied[index] = combined;
                if (!ReferenceEquals(_live[index], combined))
                {
                    changed = true;
                }
            }

            // Writes only when some slot differs by reference, so a repeat pass at the same level
            // leaves the renderer alone.
            if (changed)
            {
                renderer.sharedMaterials = snapshot.Applied;
            }
            _live.Clear();
        }

        /// <summary>
        /// Swaps every known clone on the renderer back to its original and leaves the other slots
        /// as found. It writes nothing if no slot held a clone, and it skips a destroyed renderer.
        /// </summary>
        private void RestoreOwnedMaterials(Renderer renderer, Snapshot snapshot)
        {
            if (renderer == null)
            {
                return;
            }
            _live.Clear();
            renderer.GetSharedMaterials(_live);
            bool changed = false;
            for (int index = 0; index < _live.Count; index++)
            {
                Material original = _materials.OriginalOf(_live[index]);
                if (!ReferenceEquals(original, _live[index]))
                {
                    _live[index] = original;
                    changed = true;
                }
            }
            if (!changed)
            {
                _live.Clear();
                return;
            }
            if (snapshot.Applied.Length != _live.Count)
            {
                snapshot.Applied = new Material[_live.Count];
            }
            _live.CopyTo(snapshot.Applied);
            renderer.sharedMaterials = snapshot.Applied;
            _live.Clear();
        }

        /// <summary>
        /// Restores every renderer before clearing the cache, because the cache's map is what
        /// identifies clones.
        /// </summary>
        private void Remove()
        {
            foreach (KeyValuePair<Renderer, Snapshot> entry in _snapshots)
            {
                RestoreOwnedMaterials(entry.Key, entry.Value);
            }
            _snapshots.Clear();
            _materials.Clear();
            _removed.Clear();
            _layoutRenderers.Clear();
            _live.Clear();
        }
    }
}
