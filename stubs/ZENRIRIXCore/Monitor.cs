// Working replacement for ZENRIRIXCore.Modules.Monitor (the maker's core library), written from its callers in src/.
using System;
using System.Collections.Generic;
using UnityEngine;
using ZENRIRIXCore.Diagnostics;

namespace ZENRIRIXCore.Modules.Monitor
{
    /// <summary>Claim strength on a monitor surface, weakest first.</summary>
    public enum MonitorPriority
    {
        Player,
        Alarm,
        Ceremony,
    }

    public enum MonitorLeaseOutcome
    {
        /// <summary>The lease owns the surface now.</summary>
        Won,
        /// <summary>A claim at least as strong holds the surface; the lease waits its turn.</summary>
        Queued,
        /// <summary>The surface is not registered or not available; no lease was made.</summary>
        Rejected,
    }

    /// <summary>What draws a surface.</summary>
    public enum MonitorSurfaceBacking
    {
        Host,
        Replacement,
        Raw,
    }

    public interface IMonitorSurfaceBinding
    {
        bool IsAvailable { get; }
        MonitorSurfaceInfo Info { get; }
        object CaptureSnapshot();
        void RestoreSnapshot(object snapshot);
        void Apply(MonitorLease lease);
    }

    public sealed class MonitorSurfaceInfo
    {
        public MonitorSurfaceInfo(string surfaceId, MonitorSurfaceBacking backing, bool assignableScreen, string description)
        {
            SurfaceId = surfaceId;
            Backing = backing;
            AssignableScreen = assignableScreen;
            Description = description;
        }

        public string SurfaceId { get; }
        public MonitorSurfaceBacking Backing { get; }
        public bool AssignableScreen { get; }
        public string Description { get; }
    }

    public sealed class MonitorLeaseRequest
    {
        public MonitorLeaseRequest(string ownerId, string surfaceId, MonitorPriority priority, Texture content,
            float holdSeconds, bool exclusive, string description, Action onDisplaced)
        {
            OwnerId = ownerId;
            SurfaceId = surfaceId;
            Priority = priority;
            Content = content;
            HoldSeconds = holdSeconds;
            Exclusive = exclusive;
            Description = description;
            OnDisplaced = onDisplaced;
        }

        public string OwnerId { get; }
        public string SurfaceId { get; }
        public MonitorPriority Priority { get; }
        public Texture Content { get; }
        public float HoldSeconds { get; }
        public bool Exclusive { get; }
        public string Description { get; }
        public Action OnDisplaced { get; }
    }

    /// <summary>A claim on one surface, held until released; it wins the surface or waits queued.</summary>
    public sealed class MonitorLease
    {
        internal MonitorLease(MonitorLeaseRequest request, long sequence)
        {
            Request = request;
            Sequence = sequence;
            IsHeld = true;
        }

        internal long Sequence { get; }
        public MonitorLeaseRequest Request { get; }
        public string OwnerId => Request.OwnerId;
        public string SurfaceId => Request.SurfaceId;
        public MonitorPriority Priority => Request.Priority;

        /// <summary>Not yet released.</summary>
        public bool IsHeld { get; internal set; }

        /// <summary>Currently owns its surface (false while outranked and queued).</summary>
        public bool IsWinner { get; internal set; }

        /// <summary>Held and owning the surface, so its content is what the surface shows.</summary>
        public bool IsActive => IsHeld && IsWinner;
    }

    public static class MonitorSurfaces
    {
        public static IReadOnlyList<string> All { get; } = new[] { "monitor.power", "monitor.wall", "monitor.announcement" };
    }

    /// <summary>
    /// Decides which claimant owns each ship monitor surface. A stronger claim displaces the holder
    /// (which stays queued and is told through its onDisplaced callback); a claim no stronger than
    /// the holder's waits. When the winner releases, the strongest waiting lease (earliest first)
    /// takes the surface back; when the last lease goes, the surface's captured state is restored.
    /// </summary>
    public static class MonitorArbiter
    {
        private sealed class Surface
        {
            internal IMonitorSurfaceBinding Binding;
            internal readonly List<MonitorLease> Leases = new List<MonitorLease>();
            internal MonitorLease Winner;
            internal object Snapshot;
            internal bool Captured;
        }

        private static readonly Dictionary<string, Surface> Surfaces = new Dictionary<string, Surface>(StringComparer.Ordinal);
        private static long s_sequence;

        /// <summary>False when the id is already bound to a binding.</summary>
        public static bool RegisterSurface(string surfaceId, IMonitorSurfaceBinding binding)
        {
            if (string.IsNullOrEmpty(surfaceId) || binding == null || Surfaces.ContainsKey(surfaceId))
            {
                return false;
            }

            Surfaces.Add(surfaceId, new Surface { Binding = binding });
            return true;
        }

        public static bool IsSurfaceRegistered(string surfaceId)
        {
            return surfaceId != null && Surfaces.ContainsKey(surfaceId);
        }

        public static MonitorLease Acquire(MonitorLeaseRequest request, out MonitorLeaseOutcome outcome)
        {
            outcome = MonitorLeaseOutcome.Rejected;
            if (request == null || request.SurfaceId == null || !Surfaces.TryGetValue(request.SurfaceId, out Surface surface))
            {
                return null;
            }

            if (!IsAvailable(surface))
            {
                return null;
            }

            var lease = new MonitorLease(request, s_sequence++);
            surface.Leases.Add(lease);
            MonitorLease previous = surface.Winner;
            if (previous != null && lease.Priority <= previous.Priority)
            {
                outcome = MonitorLeaseOutcome.Queued;
                return lease;
            }

            Win(surface, lease);
            outcome = MonitorLeaseOutcome.Won;
            if (previous != null)
            {
                previous.IsWinner = false;
                Notify(previous.Request.OnDisplaced, previous);
            }

            return lease;
        }

        public static void Release(MonitorLease lease)
        {
            if (lease == null || !lease.IsHeld)
            {
                return;
            }

            lease.IsHeld = false;
            bool wasWinner = lease.IsWinner;
            lease.IsWinner = false;
            if (!Surfaces.TryGetValue(lease.SurfaceId, out Surface surface))
            {
                return;
            }

            surface.Leases.Remove(lease);
            if (!wasWinner || surface.Winner != lease)
            {
                return;
            }

            surface.Winner = null;
            MonitorLease next = null;
            foreach (MonitorLease waiting in surface.Leases)
            {
                if (next == null || waiting.Priority > next.Priority)
                {
                    next = waiting;
                }
            }

            if (next != null)
            {
                Win(surface, next);
                return;
            }

            // Nobody claims the surface any more: give it back as it was before the first claim.
            if (surface.Captured)
            {
                object snapshot = surface.Snapshot;
                surface.Captured = false;
                surface.Snapshot = null;
                try
                {
                    surface.Binding.RestoreSnapshot(snapshot);
                }
                catch (Exception exception)
                {
                    ModuleLog.ShipSystems?.LogWarning("[Monitor] Restoring '" + lease.SurfaceId + "' threw: " + exception.Message);
                }
            }
        }

        public static void ReleaseAll(string ownerId)
        {
            foreach (MonitorLease lease in HeldLeases())
            {
                if (string.Equals(lease.OwnerId, ownerId, StringComparison.Ordinal))
                {
                    Release(lease);
                }
            }
        }

        /// <summary>Releases every lease of every owner (e.g. when a session ends); returns how many.</summary>
        public static int ReleaseAllLeases(string reason)
        {
            List<MonitorLease> leases = HeldLeases();
            foreach (MonitorLease lease in leases)
            {
                Release(lease);
            }

            return leases.Count;
        }

        public static bool HoldsAnyLease(string ownerId)
        {
            foreach (MonitorLease lease in HeldLeases())
            {
                if (string.Equals(lease.OwnerId, ownerId, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool IsAnyHeldAtOrAbove(MonitorPriority priority)
        {
            foreach (MonitorLease lease in HeldLeases())
            {
                if (lease.Priority >= priority)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The lease that owns the surface now.</summary>
        public static bool TryGetOwner(string surfaceId, out MonitorLease lease)
        {
            lease = null;
            if (surfaceId == null || !Surfaces.TryGetValue(surfaceId, out Surface surface) || surface.Winner == null)
            {
                return false;
            }

            lease = surface.Winner;
            return true;
        }

        private static void Win(Surface surface, MonitorLease lease)
        {
            if (!surface.Captured)
            {
                surface.Captured = true;
                try
                {
                    surface.Snapshot = surface.Binding.CaptureSnapshot();
                }
                catch (Exception exception)
                {
                    ModuleLog.ShipSystems?.LogWarning("[Monitor] Capturing '" + lease.SurfaceId + "' threw: " + exception.Message);
                }
            }

            surface.Winner = lease;
            lease.IsWinner = true;
            try
            {
                surface.Binding.Apply(lease);
            }
            catch (Exception exception)
            {
                ModuleLog.ShipSystems?.LogWarning("[Monitor] Applying '" + lease.OwnerId + "' on '" + lease.SurfaceId + "' threw: " + exception.Message);
            }
        }

        private static bool IsAvailable(Surface surface)
        {
            try
            {
                return surface.Binding.IsAvailable;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void Notify(Action callback, MonitorLease lease)
        {
            if (callback == null)
            {
                return;
            }

            try
            {
                callback();
            }
            catch (Exception exception)
            {
                ModuleLog.ShipSystems?.LogWarning("[Monitor] Displacement callback of '" + lease.OwnerId + "' threw: " + exception.Message);
            }
        }

        private static List<MonitorLease> HeldLeases()
        {
            var leases = new List<MonitorLease>();
            foreach (Surface surface in Surfaces.Values)
            {
                leases.AddRange(surface.Leases);
            }

            return leases;
        }
    }
}
