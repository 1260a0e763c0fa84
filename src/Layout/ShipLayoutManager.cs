/*
 * Swaps the hangar ship between the vanilla, wider, two-story and combined layouts at runtime. It
 * edits the live scene hierarchy and pulls prefabs, meshes, materials and sprites from third-party
 * asset bundles. TryApplyLayoutWithSafeguards is the outer entry: it checks bundles, lifts living
 * players above the ship and parents loose items to it, calls ApplyLayout, then restores the
 * items, lands players on the new floor and re-enables their controllers. ApplyLayout runs the
 * wider and two-story applicators, sets the roof post pose, logs ladder state and ends with
 * RefreshLayoutObjectPlacements, which runs LayoutFixer inside a refit pass. Name lookups in a
 * pass share a per-pass object cache and a same-frame scene index, both cleared at each pass
 * boundary, and all of this state lives in static fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Unity.AI.Navigation;
using TelviVia.Bootstrap;

namespace TelviVia.ShipSystems.Layout
{
	internal static class ShipLayoutManager
	{
		#region Asset bundles (best-effort)

		/// <summary>
		/// Bundle handles obtained by Initialize. Each stays null while its mod is absent or its
		/// bundle could not be obtained, and HasRequiredBundlesForLayout tests them per layout.
		/// </summary>
		private static AssetBundle? _widerBundle;
		private static AssetBundle? _twoStoryBundle;
		/// <summary>
		/// Set by Initialize only when every installed mod's bundle is held. While it is false,
		/// Initialize asks again for the missing ones on each call. With neither mod installed it
		/// becomes true on the first call.
		/// </summary>
		private static bool _bundlesLoaded;

		/// <summary>
		/// One-shot flags, so the not-installed info lines and the layout-unavailable warnings
		/// appear once per session instead of on every apply.
		/// </summary>
		private static bool _loggedWiderNotInstalled;
		private static bool _loggedTwoStoryNotInstalled;
		private static bool _warnedWiderLayoutUnavailable;
		private static bool _warnedTwoStoryLayoutUnavailable;

		#endregion

		#region Refit optimization state (per-pass object cache + one scene-root index)

		// Layout refits resolve the same object names many times per pass. Inside a pass the resolved
		// objects are cached by name; outside a pass lookups fall through to the plain find path.
		// Caches live exactly one pass and are cleared at every pass boundary (try/finally).

		// One-pass resolved-object cache. Active only between BeginRefitPass() and EndRefitPass().
		private static readonly Dictionary<string, GameObject> PassResolvedObjects =
			new Dictionary<string, GameObject>(StringComparer.Ordinal);

		// Scene index: every scene-resident transform keyed by name (first one wins).
		// Validity: index built this frame AND its sample entry still belongs to a loaded scene.
		private static Dictionary<string, GameObject>? _refitSceneIndex;
		private static GameObject? _refitSceneIndexSample;
		/// <summary>
		/// -1 marks "no index". Time.frameCount is never negative, so IsSceneIndexUsable rejects
		/// this value until GetSceneIndex stores a real frame.
		/// </summary>
		private static int _refitSceneIndexFrame = -1;

		// Scoped counters: logged once at scope end and reset, so nothing accumulates across joins.
		private static bool _refitScopeActive;
		/// <summary>
		/// True only between BeginRefitPass and EndRefitPass. FindSceneObjectByName reads and fills
		/// PassResolvedObjects only while it is set.
		/// </summary>
		private static bool _refitPassActive;
		/// <summary>
		/// Counters reported by EndRefitScope. Passes and moved objects are counted only inside a
		/// scope. Lookups, cache hits and index builds are counted always, but only BeginRefitScope
		/// zeroes them.
		/// </summary>
		private static int _refitPasses;
		private static int _refitLookups;
		private static int _refitPassCacheHits;
		private static int _refitSceneIndexBuilds;
		private static int _refitObjectsMoved;

		// Explicit refit scope (optional): wrap a whole refit to get ONE summary line.
		internal static void BeginRefitScope()
		{
			// Resetting first drops any pass cache or scene index left from earlier work, then
			// every counter starts from zero for this scope.
			ResetRefitScopeState();
			_refitScopeActive = true;
			_refitPasses = 0;
			_refitLookups = 0;
			_refitPassCacheHits = 0;
			_refitSceneIndexBuilds = 0;
			_refitObjectsMoved = 0;
		}

		internal static void EndRefitScope()
		{
			// Without an active scope there is nothing to report. The state is still reset, so a
			// stray call leaves no cached objects behind.
			if (!_refitScopeActive)
			{
				ResetRefitScopeState();
				return;
			}
			ShipLayoutBootstrap.Log?.LogInfo(
				$"[ShipLayout] Refit placement complete: passes={_refitPasses}, nameLookups={_refitLookups}, " +
				$"cached={_refitPassCacheHits}, heapScans={_refitSceneIndexBuilds}, objectsMoved={_refitObjectsMoved}.");
			ResetRefitScopeState();
		}

		/// <summary>
		/// Clears the scope and pass flags and every cached object reference. Counters are left as
		/// they are and are zeroed only by BeginRefitScope.
		/// </summary>
		internal static void ResetRefitScopeState()
		{
			_refitScopeActive = false;
			_refitPassActive = false;
			_refitSceneIndex = null;
			_refitSceneIndexSample = null;
			_refitSceneIndexFrame = -1;
			PassResolvedObjects.Clear();
		}

		/// <summary>
		/// Called only by RefreshLayoutObjectPlacements, which pairs it with EndRefitPass in a
		/// finally block.
		/// </summary>
		private static void BeginRefitPass()
		{
			// Always clear: no resolution from another layout/state may survive into this pass.
			PassResolvedObjects.Clear();
			InvalidateSceneIndex();
			_refitPassActive = true;
			if (_refitScopeActive)
			{
				_refitPasses++;
			}
		}

		/// <summary>
		/// Mirrors BeginRefitPass, so no resolved GameObject outlives the pass, even when the next
		/// refit runs in the same frame.
		/// </summary>
		private static void EndRefitPass()
		{
			_refitPassActive = false;
			PassResolvedObjects.Clear();
			InvalidateSceneIndex();
		}

		/// <summary>
		/// Dropping the sample together with the index keeps IsSceneIndexUsable false until
		/// GetSceneIndex rebuilds both.
		/// </summary>
		private static void InvalidateSceneIndex()
		{
			_refitSceneIndex = null;
			_refitSceneIndexSample = null;
			_refitSceneIndexFrame = -1;
		}

		// Logs a benign, swallowed failure once per site at Debug.
		private static readonly HashSet<string> LoggedSwallowedSites = new HashSet<string>(StringComparer.Ordinal);
		/// <summary>
		/// HashSet.Add returns false for a site string already seen, so only the first exception
		/// per site is logged for the whole session.
		/// </summary>
		private static void LogSwallowedOnce(string site, Exception ex)
		{
			if (!LoggedSwallowedSites.Add(site))
			{
				return;
			}
			ShipLayoutBootstrap.Log?.LogDebug(
				$"[ShipLayout] {site} swallowed {ex?.GetType().Name ?? "null"}: {ex?.Message}. " +
				"Further occurrences at this site are not logged.");
		}

		/// <summary>
		/// Only the scoped summary uses this count, so moves made outside
		/// BeginRefitScope/EndRefitScope go uncounted.
		/// </summary>
		private static void CountMovedObject()
		{
			if (_refitScopeActive)
			{
				_refitObjectsMoved++;
			}
		}

		// Lazy object-heap-wide index, built on the first name miss and reused within the same frame.
		private static Dictionary<string, GameObject> GetSceneIndex()
		{
			// Reuses the index built earlier in this frame while its sample object is still in a
			// loaded scene. Otherwise it scans every loaded Transform again.
			if (IsSceneIndexUsable())
			{
				return _refitSceneIndex!;
			}
			var index = new Dictionary<string, GameObject>(StringComparer.Ordinal);
			GameObject? sample = null;
			// FindObjectsOfTypeAll also sees inactive objects; only scene-resident ones are indexed.
			Transform[] heapTransforms = Resources.FindObjectsOfTypeAll<Transform>();
			for (int i = 0; i < heapTransforms.Length; i++)
			{
				Transform heapTransform = heapTransforms[i];
				if (heapTransform == null)
				{
					continue;
				}
				GameObject candidate = heapTransform.gameObject;
				if (candidate == null)
				{
					continue;
				}
				// An invalid scene marks prefabs and other in-memory assets, which are skipped.
				// Skipping names already present keeps the first transform seen for each name, so
				// later duplicates in the array never replace it.
				if (!candidate.scene.IsValid() || index.ContainsKey(heapTransform.name))
				{
					continue;
				}
				index[heapTransform.name] = candidate;
				// The first indexed object becomes the sample. If a scene unload destroys it,
				// Unity's null comparison makes the index count as stale even within the same
				// frame.
				sample ??= candidate;
			}
			// Counted as a heap scan in the scope summary. Reusing the result within the frame
			// avoids repeating this full scan on every name miss.
			_refitSceneIndexBuilds++;
			_refitSceneIndex = index;
			_refitSceneIndexSample = sample;
			_refitSceneIndexFrame = Time.frameCount;
			return index;
		}

		// Valid only within the same frame and only while the sample object is still in a loaded scene.
		private static bool IsSceneIndexUsable()
		{
			if (_refitSceneIndex == null || _refitSceneIndexFrame != Time.frameCount)
			{
				return false;
			}
			return _refitSceneIndexSample != null && _refitSceneIndexSample.scene.isLoaded;
		}

		#endregion

		/// <summary>
		/// Fallback layer mask for the ladder hover raycast, used when the local player's
		/// interactableObjectsMask cannot be read.
		/// </summary>
		private const int VanillaInteractableObjectsMask = 1073742656;
		/// <summary>
		/// Reflection handle for that player field. It is looked up on first need and reused
		/// afterwards.
		/// </summary>
		private static FieldInfo? _interactableMaskField;

		/// <summary>
		/// Holds the roof post's captured pose and the per-layout targets. ApplyRoofPostPose feeds
		/// it the post's current position and reads targets back from it.
		/// </summary>
		private static readonly TwoStoryRoofPostBaseline RoofPostBaseline = new TwoStoryRoofPostBaseline();
		/// <summary>
		/// Players whose controllers this apply disabled. RestorePlayerController uses membership
		/// to re-enable even a player who has since died. The set is cleared at the end of every
		/// safeguarded apply.
		/// </summary>
		private static readonly HashSet<PlayerControllerB> LayoutDisabledControllers = new HashSet<PlayerControllerB>();
		/// <summary>
		/// The two ladder paths LogLadderDiagnostics inspects, front then rear.
		/// </summary>
		private static readonly string[] LadderDiagnosticNames = new string[] { TwoStoryRoomTriggers.FrontLadderPath, TwoStoryRoomTriggers.RearLadderPath };

		/// <summary>
		/// Changed only after ApplyLayout reports success inside TryApplyLayoutWithSafeguards.
		/// </summary>
		internal static ShipLayoutType CurrentLayout { get; set; } = ShipLayoutType.Vanilla;

		// Lamp and bulb materials cached from the wider ship lights for the two-story lamp clones.
		internal static Material[]? CachedLampMaterials { get; set; }
		/// <summary>
		/// Filled by the wider applicator from HangingLamp (3). Slot 3 becomes the on-bulb when the
		/// lamp has more than three materials, and slot 0 the off-bulb whenever it has any.
		/// </summary>
		internal static Material? CachedBulbOnMat { get; set; }
		internal static Material? CachedBulbOffMat { get; set; }

		// Vanilla catwalk material cached once while the base catwalk still exists; the two-story
		// combo path needs it after the vanilla catwalk has been removed.
		internal static Material? CachedCatwalkMaterial { get; set; }

		/// <summary>
		/// Called at the start of ApplyLayout and HasRequiredBundlesForLayout, so a bundle that
		/// failed earlier gets another try on the next apply.
		/// </summary>
		internal static void Initialize()
		{
			// Once every installed bundle is held, later calls return at once.
			if (_bundlesLoaded)
			{
				return;
			}

			bool bothRequiredBundlesLoaded = true;

			// Load whatever is installed; HasRequiredBundlesForLayout decides per selection whether
			// its own bundle is needed.
			if (ShipLayoutModIntegration.WiderShipInstalled)
			{
				// A bundle already held is kept; only a missing one is requested again.
				if (_widerBundle == null)
				{
					_widerBundle = ShipLayoutModIntegration.GetWiderBundle();
				}
				if (_widerBundle == null)
				{
					bothRequiredBundlesLoaded = false;
				}
			}
			else if (!_loggedWiderNotInstalled)
			{
				_loggedWiderNotInstalled = true;
				ShipLayoutBootstrap.Log?.LogInfo(
					"[ShipLayout] Wider Ship Mod not installed; wider layout integration is inactive.");
			}

			if (ShipLayoutModIntegration.TwoStoryShipInstalled)
			{
				if (_twoStoryBundle == null)
				{
					_twoStoryBundle = ShipLayoutModIntegration.GetTwoStoryBundle();
				}
				if (_twoStoryBundle == null)
				{
					bothRequiredBundlesLoaded = false;
				}
			}
			else if (!_loggedTwoStoryNotInstalled)
			{
				_loggedTwoStoryNotInstalled = true;
				ShipLayoutBootstrap.Log?.LogInfo(
					"[ShipLayout] 2 Story Ship not installed; two-story layout integration is inactive.");
			}

			// An absent mod does not clear the flag; only an installed mod whose bundle is still
			// null does.
			_bundlesLoaded = bothRequiredBundlesLoaded;
		}

		/// <summary>
		/// Returns true with <paramref name="missingModName"/> set when the selected layout needs a
		/// third-party ship mod that is not installed.
		/// </summary>
		internal static bool TryGetMissingLayoutMod(ShipLayoutType layout, out string? missingModName)
		{
			// Only the pure Wider layout needs the wider mod. The combined layout is checked
			// against the two-story mod alone, matching how ApplyLayout builds it through the
			// two-story applicator.
			missingModName = null;
			bool needsWider = layout == ShipLayoutType.Wider;
			bool needsTwoStory = layout == ShipLayoutType.TwoStory || layout == ShipLayoutType.WiderAndTwoStory;

			if (needsWider && !ShipLayoutModIntegration.WiderShipInstalled)
			{
				missingModName = "Wider Ship Mod";
				return true;
			}
			if (needsTwoStory && !ShipLayoutModIntegration.TwoStoryShipInstalled)
			{
				missingModName = "2 Story Ship";
				return true;
			}
			return false;
		}

		/// <summary>
		/// Attempts to apply a new layout. Wraps the actual apply in safeguards (player
		/// pre/post-disable and teleport, item pre/post-anchor).
		/// </summary>
		internal static bool TryApplyLayoutWithSafeguards(ShipLayoutType target, StartOfRound sor)
		{
			// Vanilla only restores the roof post when a baseline exists. No player or item
			// safeguard runs, and the call reports success.
			if (target == ShipLayoutType.Vanilla)
			{
				// Restore the roof post to its vanilla pose if a baseline was captured.
				if (RoofPostBaseline.HasBaseline && sor != null && sor.elevatorTransform != null)
				{
					ApplyRoofPostPose(sor.elevatorTransform, ShipLayoutType.Vanilla);
				}
				return true;
			}

			// Every later step positions things relative to the ship root, so a missing root fails
			// before any player or item is touched.
			if (sor == null || sor.elevatorTransform == null)
			{
				ShipLayoutBootstrap.Log?.LogWarning("[ShipLayout] Layout apply skipped: no StartOfRound or elevatorTransform.");
				return false;
			}

			// Bundle preflight: abort BEFORE any player or item is moved.
			if (!HasRequiredBundlesForLayout(target))
			{
				return false;
			}

			ShipLayoutBootstrap.Log?.LogInfo($"[ShipLayout] Applying layout {target} with safeguards.");

			// === Pre-apply safeguards ===

			// 1. Disable player CharacterControllers and move living players to a holding position.
			PlayerControllerB[] players = sor.allPlayerScripts;
			// Holding spot 30 units above the ship root. Each living player is offset 2 units
			// along world right by array index, so player 3 waits 6 units right of player 0 and
			// bodies do not overlap.
			Vector3 holdingPos = sor.elevatorTransform.position + Vector3.up * 30f;
			var preHoldPositions = new Dictionary<PlayerControllerB, Vector3>();
			if (players != null)
			{
				for (int i = 0; i < players.Length; i++)
				{
					var player = players[i];
					if (player == null || player.isPlayerDead)
					{
						continue;
					}
					try
					{
						var characterController = player.GetComponent<CharacterController>();
						if (characterController != null)
						{
							// Disabling the CharacterController first lets the direct transform
							// write stick; an enabled controller can override a teleport.
							characterController.enabled = false;
						}
						// Recorded so the restore steps re-enable this player's controller even if
						// the player dies before they run.
						LayoutDisabledControllers.Add(player);
						// Temporary holding position above the ship during the layout swap. Players are
						// placed on the new layout's floor after apply.
						preHoldPositions[player] = player.transform.position;
						player.transform.position = holdingPos + Vector3.right * (i * 2f);
					}
					catch (Exception ex) { ShipLayoutBootstrap.Log?.LogWarning($"[ShipLayout] Player pre-teleport failed: {ex.Message}"); }
				}
			}

			// 2. Parent loose items-in-ship to elevator temporarily
			Collider? shipBoundsCol = sor.shipBounds;
			// Each entry keeps the item's original parent, so step 3 can put it back whatever the
			// outcome of the apply.
			var anchoredItems = new List<(GrabbableObject item, Transform? origParent)>();
			try
			{
				var grabbables = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
				for (int i = 0; i < grabbables.Length; i++)
				{
					var grabbable = grabbables[i];
					// Skips held items and items already flagged as in the elevator. Other items
					// are taken only when they lie inside the ship bounds collider, or all of them
					// when that collider is missing.
					if (grabbable == null || grabbable.isHeld || grabbable.isInElevator)
					{
						continue;
					}
					if (shipBoundsCol != null && !shipBoundsCol.bounds.Contains(grabbable.transform.position))
					{
						continue;
					}
					anchoredItems.Add((grabbable, grabbable.transform.parent));
					// worldPositionStays=true keeps each item's world pose at reparent time, so it
					// holds its place relative to the ship root while the layout beneath it is
					// rebuilt.
					grabbable.transform.SetParent(sor.elevatorTransform, true);
				}
			}
			catch (Exception ex) { ShipLayoutBootstrap.Log?.LogWarning($"[ShipLayout] Item anchor failed: {ex.Message}"); }

			bool succeeded = false;
			try
			{
				// An exception from ApplyLayout is logged and counted as failure, so the restore
				// steps below always run.
				succeeded = ApplyLayout(target, sor);
				if (succeeded)
				{
					CurrentLayout = target;
				}
			}
			catch (Exception ex)
			{
				ShipLayoutBootstrap.Log?.LogError($"[ShipLayout] Layout apply failed: {ex.Message}.");
				ShipLayoutBootstrap.Log?.LogError(ex.StackTrace);
			}

			// 3. Restore parent for anchored items (in both success and failure paths)
			for (int i = 0; i < anchoredItems.Count; i++)
			{
				var (item, origParent) = anchoredItems[i];
				if (item == null)
				{
					continue;
				}
				// Restores the original parent, keeping the world pose. An item destroyed during
				// the apply is skipped by the null check above.
				try { item.transform.SetParent(origParent, true); }
				catch (Exception ex) { LogSwallowedOnce("RestoreAnchoredItem", ex); }
			}

			// === Post-apply safeguards ===

			// 4. Teleport players to safe positions and restore
			if (succeeded && players != null)
			{
				for (int i = 0; i < players.Length; i++)
				{
					var player = players[i];
					if (player == null || player.isPlayerDead)
					{
						continue;
					}
					try
					{
						var characterController = player.GetComponent<CharacterController>();
						// Raycast downward from a point inside the ship so the player lands on actual
						// floor geometry. Falls back to the vanilla-floor Y if the raycast misses.
						Vector3 safePos;
						// The ray starts at ship-local (0, 2, -5), shifted 0.5 units along world
						// right per player index, and reaches 8 units down. E.g. with a controller
						// height of 1.8, halfHeight is 0.9 and the player's center lands 1.0 above
						// the hit point.
						if (Physics.Raycast(
								sor.elevatorTransform.TransformPoint(new Vector3(0f, 2f, -5f)) + Vector3.right * (i * 0.5f),
								Vector3.down, out RaycastHit floorHit, 8f))
						{
							float playerHalfHeight = characterController != null ? characterController.height * 0.5f : 0.9f;
							safePos = floorHit.point + Vector3.up * (playerHalfHeight + 0.1f);
							ShipLayoutBootstrap.Log?.LogDebug($"[ShipLayout] Floor found for {player.playerUsername} at {floorHit.point} distance={floorHit.distance:F2} halfHeight={playerHalfHeight:F2}");
						}
						else
						{
							// Fallback to vanilla elevator floor Y, shifted up by half height
							float playerHalfHeight = characterController != null ? characterController.height * 0.5f : 0.9f;
							// The fallback ship-local Y is -1.5 + halfHeight + 0.1. Without a
							// controller halfHeight defaults to 0.9, which gives Y = -0.5 at
							// ship-local z = -5.
							safePos = sor.elevatorTransform.TransformPoint(new Vector3(0f, -1.5f + playerHalfHeight + 0.1f, -5f));
							ShipLayoutBootstrap.Log?.LogWarning($"[ShipLayout] Floor raycast missed for {player.playerUsername}; using fallback.");
						}
						// The controller is disabled again before the final move so the write
						// sticks whatever its state is now. RestorePlayerController then switches
						// it back on.
						if (characterController != null)
						{
							characterController.enabled = false;
						}
						LayoutDisabledControllers.Add(player);
						player.transform.position = safePos;
						RestorePlayerController(player);
					}
					catch (Exception ex)
					{
						ShipLayoutBootstrap.Log?.LogWarning($"[ShipLayout] Player post-teleport failed: {ex.Message}");
						// Even when placement throws, the controller is re-enabled so the player
						// is not left frozen.
						RestorePlayerController(player);
					}
				}
				// A second sweep covers every player slot, including players who died after step 1
				// but are still listed in LayoutDisabledControllers.
				RestorePlayerControllers(players);
				// 5. Refresh references held by layout objects present in the scene
				ShipLayoutRefresh.RefreshAllMitezoReferences();
				ShipLayoutBootstrap.Log?.LogInfo("[ShipLayout] Layout apply succeeded.");
			}
			else if (!succeeded)
			{
				// On failure no landing raycast runs. Each lifted player is put back at the
				// position recorded before the lift.
				foreach (var entry in preHoldPositions)
				{
					if (entry.Key != null)
					{
						entry.Key.transform.position = entry.Value;
					}
				}
				RestorePlayerControllers(players);
				ShipLayoutBootstrap.Log?.LogWarning("[ShipLayout] Layout apply failed.");
			}
			// Cleared last, so the restore calls above could still see which players this apply
			// disabled.
			LayoutDisabledControllers.Clear();

			return succeeded;
		}

		/// <summary>
		/// Restores the controllers of every player after a layout apply, whether it succeeded or not.
		/// </summary>
		private static void RestorePlayerControllers(PlayerControllerB[]? players)
		{
			if (players == null)
			{
				return;
			}
			for (int i = 0; i < players.Length; i++)
			{
				RestorePlayerController(players[i]);
			}
		}

		/// <summary>
		/// Re-enables the CharacterController and thisController of a player. Dead players are left
		/// alone unless this apply disabled their controller.
		/// </summary>
		private static void RestorePlayerController(PlayerControllerB? player)
		{
			if (player == null)
			{
				return;
			}
			// Dead players are normally left alone. The exception is a player whose controller
			// this apply disabled; that controller is switched back on.
			if (player.isPlayerDead && !LayoutDisabledControllers.Contains(player))
			{
				return;
			}
			try
			{
				// Both the CharacterController component and the player's thisController get
				// detectCollisions and enabled set back to true.
				var characterController = player.GetComponent<CharacterController>();
				if (characterController != null)
				{
					characterController.detectCollisions = true;
					characterController.enabled = true;
				}
				if (player.thisController != null)
				{
					player.thisController.detectCollisions = true;
					player.thisController.enabled = true;
				}
			}
			catch (Exception ex)
			{
				ShipLayoutBootstrap.Log?.LogWarning($"[ShipLayout] Player controller restore failed: {ex.Message}");
			}
		}

		#region Layout apply implementations

		internal static bool ApplyLayout(ShipLayoutType layout, StartOfRound sor)
		{
			// ApplyLayout is internal and can be called without the safeguarded wrapper, so it
			// runs Initialize and the bundle check itself.
			Initialize();
			if (!HasRequiredBundlesForLayout(layout))
			{
				return false;
			}

			Transform ship = sor.elevatorTransform;

			// IMPORTANT: Sub-method BOOLEAN returns MUST be checked. If ApplyWider fails
			// and we continue to ApplyTwoStory, we end up with both layouts partially applied.
			bool wider = layout == ShipLayoutType.Wider || layout == ShipLayoutType.WiderAndTwoStory;
			bool twoStory = layout == ShipLayoutType.TwoStory || layout == ShipLayoutType.WiderAndTwoStory;

			// The combined layout is not built by stacking the two applicators. Wider runtime
			// objects are stripped and the two-story applicator builds its wider variant instead.
			// alreadyApplied is read before the cleanup, because the cleanup removes the very
			// artifacts it tests for, and it tells the two-story pass to undo wider-only moves.
			if (layout == ShipLayoutType.WiderAndTwoStory)
			{
				bool alreadyApplied = WiderShipApplicator.HasRuntimeWiderArtifacts(ship);
				WiderShipApplicator.CleanupForTwoStoryCombo(ship);
				bool twoStorySucceeded = TwoStoryApplicator.Apply(ship, true, alreadyApplied);
				if (twoStorySucceeded)
					ApplyRoofPostPose(ship, layout);
				// Ladder diagnostics run only when this layout raises the roof post.
				if (twoStorySucceeded && TwoStoryRoofPost.LocalRaiseFor(layout) > 0f)
					LogLadderDiagnostics(ship, layout, sor);
				if (twoStorySucceeded)
					RefreshLayoutObjectPlacements(layout, sor);
				return twoStorySucceeded;
			}

			// Once the combined branch has returned, only Wider or TwoStory reach this point. So
			// at most one of these applicators runs, and the flag naming the other layout is
			// false.
			if (wider && !WiderShipApplicator.Apply(ship, twoStoryActive: twoStory))
			{
				return false;
			}
			if (twoStory && !TwoStoryApplicator.Apply(ship, widerActive: wider, false))
			{
				return false;
			}

			// Apply the roof post pose for this layout (or restore vanilla).
			ApplyRoofPostPose(ship, layout);
			if (TwoStoryRoofPost.LocalRaiseFor(layout) > 0f)
				LogLadderDiagnostics(ship, layout, sor);

			// Move wall-mounted ship objects into the new layout's positions.
			RefreshLayoutObjectPlacements(layout, sor);
			return true;
		}

		/// <summary>
		/// Applies the post pose for the layout, or restores the captured vanilla pose. A missing post
		/// leaves everything untouched.
		/// </summary>
		private static void ApplyRoofPostPose(Transform ship, ShipLayoutType layout)
		{
			// ship.Find also resolves inactive children, so an inactive post is still posed; the
			// log line records its active state.
			Transform? post = ship.Find(TwoStoryRoofPost.PostPath);
			if (post == null)
			{
				ShipLayoutBootstrap.Log?.LogWarning($"[ShipLayout] Roof post ShipModels2b/ShipLightsPost not found for layout={layout}; not moved.");
				return;
			}
			Vector3 before = post.localPosition;
			// The pre-move local position goes to the baseline before any target is read, so the
			// tracker sees the post as it was before this layout's pose.
			RoofPostBaseline.Observe(post, before.x, before.y, before.z);
			RoofPostBaseline.TargetFor(layout, out float tx, out float ty, out float tz);
			var after = new Vector3(tx, ty, tz);
			post.localPosition = after;
			// The Vanilla target is read here only to log it next to the before and after values.
			RoofPostBaseline.TargetFor(ShipLayoutType.Vanilla, out float vx, out float vy, out float vz);
			var baseline = new Vector3(vx, vy, vz);
			GameObject go = post.gameObject;
			ShipLayoutBootstrap.Log?.LogInfo(
				$"[ShipLayout] Roof post ShipModels2b/ShipLightsPost: layout={layout} " +
				$"before={before.ToString("F3")} after={after.ToString("F3")} baseline={baseline.ToString("F3")} " +
				$"activeSelf={go.activeSelf} activeInHierarchy={go.activeInHierarchy}");
		}

		/// <summary>
		/// Diagnostic only: observe the ladders for the currently selected layout. Never changes anything.
		/// </summary>
		private static void LogLadderDiagnostics(Transform ship, ShipLayoutType layout, StartOfRound sor)
		{
			try
			{
				if (ship == null || sor == null)
					return;
				// Pushes this apply's transform edits into the physics scene, so the raycasts and
				// bounds checks below see the new layout.
				Physics.SyncTransforms();
				// Collected once, including inactive triggers, and shared by both endpoints of
				// both ladders; LadderRoomText does the filtering.
				var reverbs = ship.GetComponentsInChildren<AudioReverbTrigger>(true);
				int interactableMask = ResolveInteractableObjectsMask();
				foreach (string name in LadderDiagnosticNames)
				{
					Transform? root = ship.Find(name);
					if (root == null)
					{
						ShipLayoutBootstrap.Log?.LogInfo($"[ShipLayout] Ladder {name}: layout={layout} root=missing");
						continue;
					}
					Transform? trigger = root.Find("LadderTrigger");
					string rootState = $"[ShipLayout] Ladder {name}: layout={layout} root=found " +
						$"local={root.localPosition.ToString("F3")} euler={root.localEulerAngles.ToString("F1")} " +
						$"active={root.gameObject.activeInHierarchy}";
					if (trigger == null)
					{
						ShipLayoutBootstrap.Log?.LogInfo(rootState + " trigger=missing");
						continue;
					}
					var col = trigger.GetComponent<Collider>();
					var interact = trigger.GetComponent<InteractTrigger>();
					// Without an InteractTrigger all three endpoints stay null, and their text
					// becomes n/a.
					Transform? bottom = interact != null ? interact.bottomOfLadderPosition : null;
					Transform? top = interact != null ? interact.topOfLadderPosition : null;
					Transform? horizontal = interact != null ? interact.ladderHorizontalPosition : null;
					string colState = col == null ? "collider=n/a enabled=n/a isTrigger=n/a"
						: $"collider={col.GetType().Name} enabled={col.enabled} isTrigger={col.isTrigger}";
					string itState = interact == null ? "it.enabled=n/a interactable=n/a isLadder=n/a"
						: $"it.enabled={interact.enabled} interactable={interact.interactable} isLadder={interact.isLadder}";
					// Eye point 1.6 units above the bottom endpoint. The top endpoint's
					// obstruction check uses the same offset above the top.
					var eye = bottom != null ? bottom.position + Vector3.up * 1.6f : Vector3.zero;
					// horizontal! and bottom! are passed even when null. LadderLinecastText reads
					// them only when its valid flag is true, so the null case is never
					// dereferenced.
					string message = $"{rootState} trigger=found trigActive={trigger.gameObject.activeInHierarchy} " +
						$"layer={LayerMask.LayerToName(trigger.gameObject.layer)}({trigger.gameObject.layer}) " +
						$"tag={trigger.gameObject.tag} {colState} {itState} " +
						$"bottom={ShipLocalText(ship, bottom)} top={ShipLocalText(ship, top)} | " +
						$"bottomRoom: {LadderRoomText(bottom, sor, reverbs)} | topRoom: {LadderRoomText(top, sor, reverbs)} | " +
						$"hover={LadderHoverText(bottom, col, interactableMask)} | " +
						$"obstructBottom={LadderLinecastText(bottom != null && horizontal != null, eye, horizontal!, bottom!, 0.3f, sor)} " +
						$"obstructTop={LadderLinecastText(top != null && horizontal != null, top != null ? top.position + Vector3.up * 1.6f : Vector3.zero, horizontal!, top!, 0.5999999f, sor)}";
					ShipLayoutBootstrap.Log?.LogInfo(message);
				}
			}
			catch (Exception ex)
			{
				ShipLayoutBootstrap.Log?.LogWarning($"[ShipLayout] Ladder diagnostics failed for layout={layout}: {ex.Message}");
			}
		}

		private static int ResolveInteractableObjectsMask()
		{
			// Reads the local player's interactableObjectsMask reflectively; falls back to the vanilla mask.
			PlayerControllerB? local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
			// Without a local player there is no instance to read, so the fallback mask is
			// returned.
			if (local == null)
				return VanillaInteractableObjectsMask;
			if (_interactableMaskField == null)
				_interactableMaskField = typeof(PlayerControllerB).GetField("interactableObjectsMask", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
			// The field value is used only when it boxes to an int; any other outcome returns the
			// fallback mask.
			return (_interactableMaskField != null && _interactableMaskField.GetValue(local) is int masked) ? masked : VanillaInteractableObjectsMask;
		}

		/// <summary>
		/// Reports a node in the ship's local frame, so values stay comparable wherever the ship
		/// sits in the world.
		/// </summary>
		private static string ShipLocalText(Transform ship, Transform? node) => node == null ? "n/a" : ship.InverseTransformPoint(node.position).ToString("F2");

		// Which room does this ladder endpoint lie in?
		private static string LadderRoomText(Transform? node, StartOfRound sor, AudioReverbTrigger[] reverbs)
		{
			if (node == null)
				return "n/a";
			// Sampled 0.25 units above the endpoint, so a node resting on a floor is tested inside
			// the room and not on its lower boundary.
			Vector3 samplePoint = node.position + Vector3.up * 0.25f;
			string shipBounds = sor.shipBounds != null ? sor.shipBounds.bounds.Contains(samplePoint).ToString() : "n/a";
			string innerRoom = sor.shipInnerRoomBounds != null ? sor.shipInnerRoomBounds.bounds.Contains(samplePoint).ToString() : "n/a";
			List<string> shipRoomReverbs = new List<string>();
			List<string> exitReverbs = new List<string>();
			// Only enabled, active reverb triggers flagged elevatorTriggerForProps are considered.
			// Those containing the sample point are split by isShipRoom into the two reported
			// lists.
			for (int i = 0; i < reverbs.Length; i++)
			{
				AudioReverbTrigger reverb = reverbs[i];
				if (reverb == null || !reverb.elevatorTriggerForProps)
					continue;
				var col = reverb.GetComponent<Collider>();
				if (col == null || !col.enabled || !reverb.gameObject.activeInHierarchy)
					continue;
				if (col.bounds.Contains(samplePoint))
					(reverb.isShipRoom ? shipRoomReverbs : exitReverbs).Add(reverb.name);
			}
			return $"shipBounds={shipBounds} inner={innerRoom} shipRoomReverb=[{string.Join(",", shipRoomReverbs)}] exitReverb=[{string.Join(",", exitReverbs)}]";
		}

		// Hover-raycast result at the bottom node: is the hit the ladder trigger itself, or blocked first?
		private static string LadderHoverText(Transform? bottom, Collider? col, int mask)
		{
			if (bottom == null || col == null)
				return "n/a";
			var eye = bottom.position + Vector3.up * 1.6f;
			Vector3 toCol = col.bounds.center - eye;
			float dist = toCol.magnitude;
			// A near-zero distance cannot be normalized. The eye is then treated as at the
			// collider and reported as self.
			if (dist < 0.0001f)
				return "self";
			// Casts toward the collider's bounds center, reaching 0.5 units past it. Triggers are
			// included so the ladder trigger itself can be hit. "none" means nothing on the mask
			// was hit.
			if (!Physics.Raycast(eye, toCol / dist, out RaycastHit hit, dist + 0.5f, mask, QueryTriggerInteraction.Collide))
				return "none";
			return hit.collider == col ? "self" : $"{hit.collider.name}({hit.collider.gameObject.layer})BLOCKED";
		}

		// Is the line from eye to the ladder-horizontal datum blocked by level geometry?
		private static string LadderLinecastText(bool valid, Vector3 eye, Transform horizontal, Transform node, float yOffset, StartOfRound sor)
		{
			if (!valid)
				return "n/a";
			// The target keeps the horizontal datum's x and z but takes the endpoint's height plus
			// yOffset. Triggers are ignored, so only solid geometry can block.
			Vector3 target = new Vector3(horizontal.position.x, node.position.y + yOffset, horizontal.position.z);
			if (!Physics.Linecast(eye, target, out RaycastHit hit, sor.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
				return "clear";
			return $"{hit.collider.name}({hit.collider.gameObject.layer})";
		}

		/// <summary>
		/// wider is true only for the pure Wider layout, because the combined layout is built from
		/// the two-story bundle.
		/// </summary>
		private static bool HasRequiredBundlesForLayout(ShipLayoutType layout)
		{
			Initialize();
			bool wider = layout == ShipLayoutType.Wider;
			bool twoStory = layout == ShipLayoutType.TwoStory || layout == ShipLayoutType.WiderAndTwoStory;
			bool hasUsableBundles = true;

			if (wider && _widerBundle == null)
			{
				// Installed but its bundle could not be obtained: Error. Not installed: one Warning.
				if (ShipLayoutModIntegration.WiderShipInstalled)
				{
					// An installed mod with no bundle logs an error on every call, unlike the
					// one-shot warning for an absent mod.
					ShipLayoutBootstrap.Log?.LogError(
						"[ShipLayout] Wider bundle unavailable (its asset bundle could not be obtained); layout application aborted before moving ship objects.");
				}
				else if (!_warnedWiderLayoutUnavailable)
				{
					_warnedWiderLayoutUnavailable = true;
					ShipLayoutBootstrap.Log?.LogWarning(
						"[ShipLayout] Wider Ship Mod is not installed; the wider ship layout cannot be built on this machine and the vanilla layout is kept.");
				}
				hasUsableBundles = false;
			}

			if (twoStory && _twoStoryBundle == null)
			{
				if (ShipLayoutModIntegration.TwoStoryShipInstalled)
				{
					ShipLayoutBootstrap.Log?.LogError(
						"[ShipLayout] Two-story bundle unavailable (its asset bundle could not be obtained); layout application aborted before moving ship objects.");
				}
				else if (!_warnedTwoStoryLayoutUnavailable)
				{
					_warnedTwoStoryLayoutUnavailable = true;
					ShipLayoutBootstrap.Log?.LogWarning(
						"[ShipLayout] 2 Story Ship is not installed; the two-story ship layout cannot be built on this machine and the vanilla layout is kept.");
				}
				hasUsableBundles = false;
			}

			return hasUsableBundles;
		}

		/// <summary>
		/// Re-entry point for the post-layout fixer. Never applies a layout; only operates on
		/// the currently-active transforms.
		/// </summary>
		internal static void RefreshLayoutObjectPlacements(ShipLayoutType layout, StartOfRound sor)
		{
			// Vanilla needs no placement fix-up. The ship root is required because every placement
			// is relative to it.
			if (layout == ShipLayoutType.Vanilla || sor == null || sor.elevatorTransform == null)
			{
				return;
			}
			Transform ship = sor.elevatorTransform;
			bool wider = layout == ShipLayoutType.Wider || layout == ShipLayoutType.WiderAndTwoStory;
			bool twoStory = layout == ShipLayoutType.TwoStory || layout == ShipLayoutType.WiderAndTwoStory;

			// The pass is always closed, also when a fixer throws.
			BeginRefitPass();
			try
			{
				LayoutFixer.FixWallMountedObjects(ship, widerActive: wider, twoStoryActive: twoStory);
				LayoutFixer.LogDiagnostics(ship);
			}
			finally
			{
				EndRefitPass();
			}
		}

		#endregion

		#region Shared helpers

		private static GameObject? LoadPrefab(AssetBundle? bundle, string name)
		{
			if (bundle == null)
			{
				return null;
			}
			try
			{
				GameObject prefab = bundle.LoadAsset<GameObject>(name);
				if (prefab != null)
				{
					return prefab;
				}
				// Short names are matched against the bundle's full asset paths.
				if (!name.StartsWith("Assets/", StringComparison.OrdinalIgnoreCase))
				{
					// Names without an Assets/ prefix are compared case-insensitively with each
					// bundle path, by a forward- or back-slash suffix or by bare file name. E.g.
					// 'ShipBoth.prefab' matches a path ending in '/shipboth.prefab'. The first
					// match that loads as a GameObject wins.
					foreach (string assetName in bundle.GetAllAssetNames())
					{
						bool matches = assetName.EndsWith("/" + name, StringComparison.OrdinalIgnoreCase)
							|| assetName.EndsWith("\\" + name, StringComparison.OrdinalIgnoreCase)
							|| string.Equals(Path.GetFileName(assetName), name, StringComparison.OrdinalIgnoreCase);
						if (!matches)
						{
							continue;
						}
						prefab = bundle.LoadAsset<GameObject>(assetName);
						if (prefab != null)
						{
							return prefab;
						}
					}
				}
				return null;
			}
			catch (Exception ex)
			{
				// Load errors are logged and turned into null, so callers treat a throw the same
				// as a missing asset.
				ShipLayoutBootstrap.Log?.LogWarning($"[ShipLayout] Failed to load prefab '{name}': {ex.Message}");
				return null;
			}
		}

		private static void DestroyOldIfExists(string name)
		{
			GameObject? old = FindSceneObjectByName(name);
			if (old != null)
			{
				ShipLayoutBootstrap.Log?.LogInfo($"[ShipLayout] Destroying old layout object: {name}");
				// Deactivating first removes the object from rendering and from active-only
				// GameObject.Find at once, since Destroy takes effect only at the end of the
				// frame.
				old.SetActive(false);
				UnityEngine.Object.Destroy(old);
			}
		}

		// Name lookup that also sees inactive scene objects; cached per refit pass.
		private static GameObject? FindSceneObjectByName(string name)
		{
			// Blank names return null before any counter or cache is touched.
			if (string.IsNullOrWhiteSpace(name))
			{
				return null;
			}
			_refitLookups++;
			// Inside a pass a repeated name is served from the cache, a cached miss included.
			// Unity's == turns a cached object destroyed since then into null.
			if (_refitPassActive && PassResolvedObjects.TryGetValue(name, out GameObject cached))
			{
				_refitPassCacheHits++;
				return cached != null ? cached : null;
			}
			// GameObject.Find sees only active objects. On a miss, the scene index supplies
			// inactive scene objects too.
			GameObject found = GameObject.Find(name);
			if (found == null && GetSceneIndex().TryGetValue(name, out GameObject indexed) && indexed != null)
			{
				found = indexed;
			}
			if (_refitPassActive)
			{
				// Misses are cached as null as well, so a name absent from the scene is searched
				// for at most once per pass.
				PassResolvedObjects[name] = found;
			}
			return found;
		}

		private static void CacheCatwalkMaterial(GameObject? catwalk)
		{
			// The first captured material is kept. Later calls, including those made after the
			// catwalk is destroyed, leave it unchanged.
			if (catwalk == null || CachedCatwalkMaterial != null)
			{
				return;
			}
			var renderer = catwalk.GetComponent<MeshRenderer>();
			if (renderer == null || renderer.sharedMaterials == null || renderer.sharedMaterials.Length == 0)
			{
				return;
			}
			Material material = renderer.sharedMaterials[0];
			if (material == null)
			{
				return;
			}
			CachedCatwalkMaterial = material;
			ShipLayoutBootstrap.Log?.LogInfo($"[ShipLayout] Cached vanilla catwalk material '{material.name}' for 2Story combo refits.");
		}

		private static GameObject? Find(Transform ship, string path)
		{
			if (ship == null)
			{
				return null;
			}
			// ship.Find takes a path relative to the ship and also sees inactive objects.
			Transform found = ship.Find(path);
			if (found != null)
			{
				ShipLayoutBootstrap.Log?.LogDebug($"[ShipLayout] Find(ship, '{path}') found under ship directly.");
				return found.gameObject;
			}
			// Fallback order: the path under each of these ship subtrees, then the global hangar
			// path, then the bare path anywhere. The two global searches see only active objects.
			string[] prefixes = new string[]
			{
				"ShipModels2b/", "AnimatedShipDoor/", "ShipElectricLights/", "ShipModels2b/MonitorWall/",
				"ReverbTriggers/", "ReverbTriggers/LeavingShipTriggers/HorizontalTriggers/"
			};
			foreach (string prefix in prefixes)
			{
				found = ship.Find(prefix + path);
				if (found != null)
				{
					ShipLayoutBootstrap.Log?.LogDebug($"[ShipLayout] Find(ship, '{path}') found under {prefix}{path}.");
					return found.gameObject;
				}
			}
			GameObject global = GameObject.Find("Environment/HangarShip/" + path);
			if (global != null)
			{
				ShipLayoutBootstrap.Log?.LogDebug($"[ShipLayout] Find(ship, '{path}') found via global 'Environment/HangarShip/{path}'.");
				return global;
			}
			global = GameObject.Find(path);
			if (global != null)
			{
				ShipLayoutBootstrap.Log?.LogDebug($"[ShipLayout] Find(ship, '{path}') found via global '{path}' (last resort).");
				return global;
			}
			ShipLayoutBootstrap.Log?.LogWarning($"[ShipLayout] Find(ship, '{path}') FAILED — object not found.");
			return null;
		}

		private static void SafeDisable(GameObject? go)
		{
			if (go != null)
			{
				go.SetActive(false);
			}
		}

		private static void Disable(Transform ship, string path)
		{
			GameObject? go = Find(ship, path);
			if (go != null)
			{
				go.SetActive(false);
			}
		}

		private static void MoveToPoint(Transform ship, string path, Vector3 localPos)
		{
			GameObject? go = Find(ship, path);
			if (go != null)
			{
				go.transform.localPosition = localPos;
			}
		}

		private static void Scale(Transform ship, string path, Vector3 localScale)
		{
			GameObject? go = Find(ship, path);
			if (go != null)
			{
				go.transform.localScale = localScale;
			}
		}

		private static void SetAngles(Transform ship, string path, Vector3 angles)
		{
			GameObject? go = Find(ship, path);
			if (go != null)
			{
				go.transform.localEulerAngles = angles;
			}
		}

		private static void RotateAroundY(Transform ship, string path, float angle)
		{
			GameObject? go = Find(ship, path);
			if (go != null)
			{
				go.transform.RotateAround(go.transform.position, Vector3.up, angle);
			}
		}

		private static void Reparent(Transform ship, string childName, string newParentName)
		{
			GameObject? child = Find(ship, childName);
			GameObject? newParent = Find(ship, newParentName);
			if (child != null && newParent != null)
			{
				child.transform.SetParent(newParent.transform, true);
			}
		}

		internal static BoxCollider? FindCollider(Transform ship, string path)
		{
			GameObject? go = Find(ship, path);
			if (go == null)
			{
				return null;
			}
			return go.GetComponent<BoxCollider>();
		}

		private static Vector3 FindSafeSpawnPoint(StartOfRound sor)
		{
			if (sor == null || sor.elevatorTransform == null)
			{
				return Vector3.zero;
			}
			// The first child named SpawnDen, PlayerSpawn or Spawn wins, raised 0.5 units. Without
			// one, the ship root is offset along the ship-local direction (0, 2, -5).
			Transform spawn = sor.elevatorTransform.Find("SpawnDen")
				?? sor.elevatorTransform.Find("PlayerSpawn")
				?? sor.elevatorTransform.Find("Spawn");
			if (spawn != null)
			{
				return spawn.position + Vector3.up * 0.5f;
			}
			return sor.elevatorTransform.position + sor.elevatorTransform.TransformDirection(new Vector3(0f, 2f, -5f));
		}

		#endregion

		#region Wider ship layout (integration with Wider Ship Mod)

		/// <summary>
		/// Builds the wider layout. It swaps in the ShipBoth hull from the wider bundle, adds side
		/// walls, and moves or scales named hangar objects to fixed local values. It also removes
		/// those runtime objects before the combined layout is built.
		/// </summary>
		private static class WiderShipApplicator
		{
			internal static bool HasRuntimeWiderArtifacts(Transform ship)
			{
				// Either hull clone name counts as evidence. So does a ShipInside whose renderer
				// or collider is disabled, which is the state the wider apply leaves.
				if (FindSceneObjectByName("ShipBoth_MITEZO") != null || FindSceneObjectByName("ShipBoth") != null)
				{
					return true;
				}
				Transform? inside = ship != null ? ship.Find("ShipInside") : null;
				MeshRenderer? renderer = inside != null ? inside.GetComponent<MeshRenderer>() : null;
				MeshCollider? collider = inside != null ? inside.GetComponent<MeshCollider>() : null;
				return (renderer != null && !renderer.enabled) || (collider != null && !collider.enabled);
			}

			internal static void CleanupForTwoStoryCombo(Transform ship)
			{
				// The catwalk material is cached before anything is removed, because the two-story
				// catwalk is configured from it after the vanilla catwalk is gone.
				CacheCatwalkMaterial(GameObject.Find("Environment/HangarShip/CatwalkShip") ?? FindSceneObjectByName("CatwalkShip"));
				// Removes the _left/_right light copies made by the pure wider apply, so two-story
				// lighting starts from the original lamp set.
				DestroyExtendedLightCopies();
				ShipLayoutManager.DestroyOldIfExists("ShipBoth_MITEZO");
				ShipLayoutManager.DestroyOldIfExists("ShipBoth");
				ShipLayoutManager.DestroyOldIfExists("wall_left");
				ShipLayoutManager.DestroyOldIfExists("wall_right");
				ShipLayoutManager.DestroyOldIfExists("left_window");
				ShipLayoutManager.DestroyOldIfExists("right_window");
				ShipLayoutManager.DestroyOldIfExists("floor_window");

				// Puts ShipInside back to active with renderer and collider on, the state the
				// two-story apply starts from. That apply reads ShipInside's pose and materials
				// and then deactivates it.
				Transform? inside = ship != null ? ship.Find("ShipInside") : null;
				if (inside != null)
				{
					inside.gameObject.SetActive(true);
					var renderer = inside.GetComponent<MeshRenderer>();
					if (renderer != null)
					{
						renderer.enabled = true;
					}
					var collider = inside.GetComponent<MeshCollider>();
					if (collider != null)
					{
						collider.enabled = true;
					}
				}
				ShipLayoutBootstrap.Log?.LogInfo("[ShipLayout] Cleaned full WiderShip runtime artifacts before applying 2Story wider-compatible combo.");
			}

			internal static bool Apply(Transform ship, bool twoStoryActive)
			{
				if (_widerBundle == null)
				{
					ShipLayoutBootstrap.Log?.LogError("[ShipLayout] Wider bundle missing; cannot apply wider layout.");
					return false;
				}

				// Clears the hull, walls and windows left by an earlier apply, so repeating the
				// apply does not stack duplicates.
				DestroyOldIfExists("ShipBoth_MITEZO");
				DestroyOldIfExists("wall_left");
				DestroyOldIfExists("wall_right");
				DestroyOldIfExists("left_window");
				DestroyOldIfExists("right_window");
				DestroyOldIfExists("floor_window");
				// Extended light copies are removed only when the two-story layout is also active;
				// in that case this apply also skips making new copies.
				if (twoStoryActive)
				{
					DestroyExtendedLightCopies();
				}

				// These objects are resolved by full scene path while still active, before
				// anything below is destroyed.
				GameObject shipInside = GameObject.Find("Environment/HangarShip/ShipInside");
				GameObject plane001 = GameObject.Find("Environment/HangarShip/Plane.001");
				GameObject shipRails = GameObject.Find("Environment/HangarShip/ShipRails");
				GameObject shipRailPosts = GameObject.Find("Environment/HangarShip/ShipRailPosts");
				GameObject catwalkShip = GameObject.Find("Environment/HangarShip/CatwalkShip");
				GameObject catwalkRailLiningB = GameObject.Find("Environment/HangarShip/CatwalkRailLiningB");
				GameObject catwalkRailLining = GameObject.Find("Environment/HangarShip/CatwalkRailLining");
				CacheCatwalkMaterial(catwalkShip);

				// A missing active ShipInside, or a disabled ShipInside renderer, means an earlier
				// wider apply already ran. Success then depends on whether its runtime artifacts
				// are present, so a repeat apply changes nothing.
				if (shipInside == null)
				{
					ShipLayoutBootstrap.Log?.LogWarning("[ShipLayout] Wider: ShipInside not found; layout may already be applied.");
					return HasRuntimeWiderArtifacts(ship);
				}
				var insideRenderer = shipInside.GetComponent<MeshRenderer>();
				if (insideRenderer != null && !insideRenderer.enabled)
				{
					ShipLayoutBootstrap.Log?.LogInfo("[ShipLayout] Wider: ShipInside already disabled; layout likely already applied.");
					return HasRuntimeWiderArtifacts(ship);
				}

				// A missing hull prefab aborts before any vanilla object is removed. The plane and
				// wall prefabs are optional.
				GameObject? shipBothPrefab = LoadPrefab(_widerBundle, "ShipBoth.prefab");
				if (shipBothPrefab == null)
				{
					ShipLayoutBootstrap.Log?.LogError("[ShipLayout] Wider: prefab 'ShipBoth.prefab' not found in bundle.");
					return false;
				}
				// The clone ends at local zero under ShipInside's parent with ShipInside's tag and
				// layer. It takes over from the vanilla hull, whose renderer and collider are
				// switched off below.
				GameObject shipBoth = UnityEngine.Object.Instantiate(shipBothPrefab, shipInside.transform.parent);
				shipBoth.transform.position = shipInside.transform.position;
				shipBoth.name = "ShipBoth_MITEZO";
				shipBoth.tag = shipInside.tag;
				shipBoth.layer = shipInside.layer;
				shipBoth.transform.localPosition = Vector3.zero;

				GameObject? planePrefab = LoadPrefab(_widerBundle, "Plane.001Both.fbx");
				if (planePrefab != null && plane001 != null)
				{
					GameObject plane = UnityEngine.Object.Instantiate(planePrefab, plane001.transform.parent);
					plane.transform.position = plane001.transform.position;
					plane.name = plane001.name;
					plane.tag = plane001.tag;
					plane.layer = plane001.layer;
					plane.transform.localPosition = new Vector3(6.913f, 2.157811f, -9.453f);
				}

				GameObject? wallLeftPrefab = LoadPrefab(_widerBundle, "wall_left.prefab");
				if (wallLeftPrefab != null)
				{
					// InstantiateWall turns each wall 180° about Y and sets it at a fixed
					// ship-local position.
					InstantiateWall(wallLeftPrefab, ship, "wall_left", new Vector3(-6f, 0.952f, -5.224f));
				}
				// The right wall is left out when the two-story layout is active.
				GameObject? wallRightPrefab = twoStoryActive ? null : LoadPrefab(_widerBundle, "wall_right.prefab");
				if (wallRightPrefab != null)
				{
					InstantiateWall(wallRightPrefab, ship, "wall_right", new Vector3(-6f, 0.952f, -8.16f));
				}

				// These windows are hidden by name wherever an active one exists in the scene.
				foreach (string windowName in new[] { "left_window", "right_window", "floor_window" })
				{
					GameObject window = GameObject.Find(windowName);
					if (window != null)
					{
						window.SetActive(false);
					}
				}

				if (shipInside != null)
				{
					var renderer = shipInside.GetComponent<MeshRenderer>();
					if (renderer != null)
					{
						renderer.enabled = false;
					}
					var collider = shipInside.GetComponent<MeshCollider>();
					if (collider != null)
					{
						collider.enabled = false;
					}
				}

				// Destroys the vanilla rails, catwalk pieces and the original Plane.001; the wider
				// plane copy already took Plane.001's name and parent.
				foreach (GameObject old in new[] { shipRails, shipRailPosts, catwalkShip, catwalkRailLiningB, catwalkRailLining, plane001 })
				{
					if (old != null)
					{
						UnityEngine.Object.Destroy(old);
					}
				}
				GameObject railing = GameObject.Find("HangarShip/Railing");
				if (railing != null)
				{
					UnityEngine.Object.Destroy(railing);
				}

				const string reverbPath = "Environment/HangarShip/ReverbTriggers/";
				const string hangarPath = "Environment/HangarShip/";
				const string modelsPath = "Environment/HangarShip/ShipModels2b/";
				const string horizontalTriggersPath = "Environment/HangarShip/ReverbTriggers/LeavingShipTriggers/HorizontalTriggers/";

				// From here on the values are fixed local positions, scales and angles for the
				// wider layout. Each helper skips a path that is not currently active.
				MoveObj("ShipDoorClosed", new Vector3(7.3f, 0f, -0.25f), reverbPath);
				ScaleObj("ShipDoorClosed", new Vector3(16f, 1.76f, 15.5f), reverbPath);
				MoveObj("ShipDoorOpened", new Vector3(7.3f, 0f, -0.25f), reverbPath);
				ScaleObj("ShipDoorOpened", new Vector3(16f, 1.76f, 15.5f), reverbPath);
				MoveObj("OutsideShip (1)", new Vector3(-2.519711f, 0f, -3.763971f), reverbPath);
				ScaleObj("OutsideShip (1)", new Vector3(2.4f, 1.7614f, 1.064288f), reverbPath);
				MoveObj("OutsideShip (2)", new Vector3(2.304527f, 3.1895f, 8.89f), reverbPath);
				MoveObj("OutsideShip (3)", new Vector3(14.13f, 3.1895f, 6.08f), reverbPath);
				MoveObj("VentEntrance", new Vector3(-1.37f, 0.567f, 0.721f), hangarPath);
				RotateObj("ChargeStation", Vector3.up, modelsPath, -60f);
				MoveObj("ChargeStation", new Vector3(4.201f, 1.25f, -3.774f), modelsPath);
				MoveObj("Light (3)", new Vector3(3f, 3.13f, -3.1f), modelsPath);
				MoveObj("Light (1)", new Vector3(4.742f, 3.249997f, -10.823f), modelsPath);
				RotateObj("Light (3)", Vector3.up, modelsPath, -85f);
				MoveObj("LadderShort", new Vector3(6.568f, -2.58f, 2f), hangarPath);
				SetAnglesObj("LadderShort", new Vector3(0f, 120f, 0f), hangarPath);
				MoveObj("LadderShort (1)", new Vector3(-6.93f, -2.58f, -16.156f), hangarPath);
				MoveObj("HangarDoorButtonPanel", new Vector3(6.412f, 2.546f, -3.328f), "Environment/HangarShip/AnimatedShipDoor/");
				SetAnglesObj("HangarDoorButtonPanel", new Vector3(90f, 0f, 0f), "Environment/HangarShip/AnimatedShipDoor/");
				MoveObj("SingleScreen", new Vector3(-3.7253f, -1.017f, 1.9057f), "Environment/HangarShip/ShipModels2b/MonitorWall/");
				SetAnglesObj("SingleScreen", new Vector3(-90f, -90f, -28f), "Environment/HangarShip/ShipModels2b/MonitorWall/");
				MoveObj("Cube.005", new Vector3(5.027f, 3.469644f, -2.696f), hangarPath);
				MoveObj("Cube.006", new Vector3(4.724743f, 3.469644f, -2.696f), hangarPath);
				MoveObj("LeavingShip (3)", new Vector3(-2.817f, 3.2812f, -5.797956f), horizontalTriggersPath);
				ScaleObj("LeavingShip (3)", new Vector3(2.983845f, 12.2338f, 0.8325825f), horizontalTriggersPath);
				GameObject leavingShip6 = GameObject.Find(horizontalTriggersPath + "LeavingShip (6)");
				if (leavingShip6 != null)
				{
					leavingShip6.SetActive(false);
				}
				// Pipework2.002 is parented to SideMachineryLeft before that object moves, so it
				// travels with it. The combined layout later reparents it to the ship root.
				SetChildToParent("Pipework2.002", "SideMachineryLeft", hangarPath, hangarPath);
				MoveObj("SideMachineryLeft", new Vector3(8.304f, 1.6f, -2.597f), hangarPath);
				SetAnglesObj("SideMachineryLeft", new Vector3(180f, 90f, -90f), hangarPath);
				ScaleObj("SideMachineryLeft", new Vector3(0.5793436f, 0.4392224f, 0.1953938f), hangarPath);
				SetChildToParent("MeterBoxDevice.001", "SideMachineryRight", hangarPath, hangarPath);
				MoveObj("SideMachineryRight", new Vector3(-4f, 1.947363f, 1.08f), hangarPath);
				// Relative move of 5 units along local z; NormalizePriorWiderStateForTwoStory
				// subtracts the same 5 when a live wider layout is converted to the combined one.
				AddLocalObj("OutsideShipRoom", new Vector3(0f, 0f, 5f), hangarPath);
				MoveObj("CatwalkUnderneathSupports", new Vector3(-7.093815f, -0.1557276f, -2.39f), hangarPath);
				MoveObj("ShipInnerRoomBoundsTrigger", new Vector3(1.4367f, 1.781f, -6.64f), hangarPath);
				ScaleObj("ShipInnerRoomBoundsTrigger", new Vector3(17.52326f, 5.341722f, 16f), hangarPath);
				MoveObj("ShipBoundsTrigger", new Vector3(1.4908f, 4.1675f, -6.73f), hangarPath);
				ScaleObj("ShipBoundsTrigger", new Vector3(23.75926f, 10.11447f, 22f), hangarPath);
				MoveObj("GiantCylinderMagnet", new Vector3(-0.08f, 2.46f, -14.72f), hangarPath);

				GameObject insulator = GameObject.Find("Environment/HangarShip/WallInsulator");
				if (insulator != null)
				{
					insulator.SetActive(false);
				}
				GameObject insulator2 = GameObject.Find("Environment/HangarShip/WallInsulator2");
				if (insulator2 != null)
				{
					insulator2.SetActive(false);
				}

				string lightsPath = "Environment/HangarShip/ShipElectricLights/";
				// Lamp and area-light copies are made only without the two-story layout. They are
				// offset 4.5 world units each way along z, with _left and _right suffixes, and
				// DestroyExtendedLightCopies relies on exactly those suffixes.
				if (!twoStoryActive)
				{
					string[] lightNames = new string[] { "HangingLamp (3)", "HangingLamp (4)", "Area Light (4)", "Area Light (5)", "Area Light (8)", "Area Light (7)" };
					CloneLights(lightsPath, lightNames, new Vector3(0f, 0f, -4.5f), "_left");
					CloneLights(lightsPath, lightNames, new Vector3(0f, 0f, 4.5f), "_right");
				}

				GameObject lamp = GameObject.Find(lightsPath + "HangingLamp (3)");
				if (lamp != null)
				{
					var lampRenderer = lamp.GetComponent<MeshRenderer>();
					if (lampRenderer != null)
					{
						CachedLampMaterials = lampRenderer.materials;
						if (CachedLampMaterials.Length > 3)
						{
							CachedBulbOnMat = CachedLampMaterials[3];
						}
						if (CachedLampMaterials.Length != 0)
						{
							CachedBulbOffMat = CachedLampMaterials[0];
						}
					}
				}

				ShipLayoutBootstrap.Log?.LogInfo("[ShipLayout] Wider layout applied; wall-mounted object placement will be corrected by post-layout fixer.");
				ShipLayoutBootstrap.Log?.LogInfo("[ShipLayout] Wider ship layout applied.");
				return true;
			}

			private static void InstantiateWall(GameObject prefab, Transform ship, string name, Vector3 localPosition)
			{
				GameObject wall = UnityEngine.Object.Instantiate(prefab, ship);
				wall.name = name;
				wall.transform.localEulerAngles = new Vector3(0f, 180f, 0f);
				wall.transform.localPosition = localPosition;
				Transform beams = wall.transform.Find("Beams");
				Transform wallMesh = wall.transform.Find("Wall");
				// Beams are switched off first; they stay off only when the prefab also has a Wall
				// child.
				if (beams != null)
				{
					beams.gameObject.SetActive(false);
				}
				// Without a separate wall mesh the beams are the wall.
				if (wallMesh == null && beams != null)
				{
					beams.gameObject.SetActive(true);
				}
			}

			private static void CloneLights(string lightsPath, string[] lightNames, Vector3 offset, string suffix)
			{
				foreach (string lightName in lightNames)
				{
					GameObject source = GameObject.Find(lightsPath + lightName);
					if (source == null)
					{
						continue;
					}
					// Copies share the source's parent. The offset is added in world space, so it
					// follows world z and not the ship's orientation.
					GameObject copy = UnityEngine.Object.Instantiate(source, source.transform.parent);
					copy.transform.position += offset;
					copy.name = lightName + suffix;
				}
			}

			private static void MoveObj(string objName, Vector3 vector, string pathToObj)
			{
				GameObject go = GameObject.Find(pathToObj + objName);
				if (go != null)
				{
					go.transform.localPosition = vector;
				}
			}

			private static void AddLocalObj(string objName, Vector3 vector, string pathToObj)
			{
				GameObject go = GameObject.Find(pathToObj + objName);
				if (go != null)
				{
					go.transform.localPosition += vector;
				}
			}

			private static void ScaleObj(string objName, Vector3 scaleVector, string pathToObj)
			{
				GameObject go = GameObject.Find(pathToObj + objName);
				if (go != null)
				{
					go.transform.localScale = scaleVector;
				}
			}

			private static void RotateObj(string objName, Vector3 axis, string pathToObj, float angle)
			{
				GameObject go = GameObject.Find(pathToObj + objName);
				if (go != null)
				{
					go.transform.RotateAround(go.transform.position, axis, angle);
				}
			}

			private static void SetAnglesObj(string objName, Vector3 angles, string pathToObj)
			{
				GameObject go = GameObject.Find(pathToObj + objName);
				if (go != null)
				{
					go.transform.localEulerAngles = angles;
				}
			}

			private static void SetChildToParent(string childName, string parentName, string pathToChild, string pathToParent)
			{
				GameObject child = GameObject.Find(pathToChild + childName);
				GameObject parent = GameObject.Find(pathToParent + parentName);
				if (child != null && parent != null)
				{
					child.transform.SetParent(parent.transform, true);
				}
			}

			private static void DestroyOldIfExists(string name)
			{
				GameObject? old = FindSceneObjectByName(name);
				if (old != null)
				{
					ShipLayoutBootstrap.Log?.LogInfo($"[ShipLayout] Destroying old layout object: {name}");
					old.SetActive(false);
					UnityEngine.Object.Destroy(old);
				}
			}

			private static void DestroyExtendedLightCopies()
			{
				Transform? lights = GameObject.Find("Environment/HangarShip/ShipElectricLights")?.transform;
				if (lights == null)
				{
					return;
				}
				// Walks children backwards while destroying them. The test is a case-insensitive
				// suffix match, so any child ending in _left or _right is removed, not only copies
				// made by CloneLights.
				for (int i = lights.childCount - 1; i >= 0; i--)
				{
					Transform child = lights.GetChild(i);
					if (child == null)
					{
						continue;
					}
					if (child.name.EndsWith("_left", StringComparison.OrdinalIgnoreCase) || child.name.EndsWith("_right", StringComparison.OrdinalIgnoreCase))
					{
						ShipLayoutBootstrap.Log?.LogInfo($"[ShipLayout] Destroying wider light copy for 2Story compatibility: {child.name}");
						UnityEngine.Object.Destroy(child.gameObject);
					}
				}
			}
		}

		#endregion

		#region 2Story ship layout (integration with 2 Story Ship)

		/// <summary>
		/// Builds the two-story layout. It instantiates a replacement hull prefab (wider or normal
		/// variant) in ShipInside's place and dresses it with vanilla and bundle materials and
		/// meshes. It then repositions bounds, lights, ladders and props, and adjusts navmesh
		/// links.
		/// </summary>
		private static class TwoStoryApplicator
		{
			internal static bool Apply(Transform ship, bool widerActive, bool convertingFromRuntimeWider)
			{
				if (_twoStoryBundle == null)
				{
					ShipLayoutBootstrap.Log?.LogError("[ShipLayout] TwoStory bundle missing; cannot apply two-story layout.");
					return false;
				}

				// Every name a previous two-story apply can create is destroyed first, so each
				// apply starts with one hull clone, at most one marker and one catwalk.
				ShipLayoutManager.DestroyOldIfExists("MelanieShip_MITEZO");
				ShipLayoutManager.DestroyOldIfExists("MelanieShip");
				ShipLayoutManager.DestroyOldIfExists("MelanieShipFloor2");
				ShipLayoutManager.DestroyOldIfExists("Windows");
				ShipLayoutManager.DestroyOldIfExists("ShipInsideBoth");
				ShipLayoutManager.DestroyOldIfExists("Catwalk1");

				// Find's first step also sees inactive children, so a ShipInside deactivated by an
				// earlier two-story apply is still found and the hull is rebuilt.
				GameObject? shipInside = Find(ship, "ShipInside");
				if (shipInside == null)
				{
					ShipLayoutBootstrap.Log?.LogWarning("[ShipLayout] TwoStory: ShipInside not found; layout may already be applied.");
					// Without ShipInside, success means a MelanieShip_MITEZO from an earlier apply
					// still sits directly under the ship.
					return ship != null && ship.Find("MelanieShip_MITEZO") != null;
				}

				string prefabPath = widerActive
					? "Assets/Melanie2StoryShip/Prefab/ShipInsideWider.prefab"
					: "Assets/Melanie2StoryShip/Prefab/ShipInside.prefab";
				// A missing hull prefab fails the apply after the stale-object cleanup but before
				// ShipInside is touched.
				GameObject? prefab = LoadPrefab(_twoStoryBundle, prefabPath);
				if (prefab == null)
				{
					ShipLayoutBootstrap.Log?.LogError($"[ShipLayout] TwoStory: prefab '{prefabPath}' not found in bundle.");
					return false;
				}

				// The hull clone takes ShipInside's world pose and becomes a direct child of the
				// ship root.
				GameObject melShip = UnityEngine.Object.Instantiate(prefab, shipInside.transform.position, shipInside.transform.rotation, ship);
				melShip.name = "MelanieShip_MITEZO";
				if (widerActive)
				{
					var marker = new GameObject("ShipInsideBoth");
					marker.transform.SetParent(ship, false);
				}

				// The material table is built while ShipInside's renderer is still readable,
				// before ShipInside is deactivated. The window children get vanilla slots 0 and 2
				// as their two materials.
				Material?[] matRef = BuildMaterialRef(ship, shipInside);
				ApplyMaterial(melShip.transform, "FloorWindow0", matRef, 0, 2);
				ApplyMaterial(melShip.transform, "RoofWindow0", matRef, 0, 2);
				ApplyMaterial(melShip.transform, "MelWindow0", matRef, 0, 2);
				ApplyMaterial(melShip.transform, "MelWindow1", matRef, 0, 2);
				ApplyMaterial(melShip.transform, "MelWindow2", matRef, 0, 2);
				shipInside.SetActive(false);

				GameObject? plane = Find(ship, "Plane.001");
				if (plane != null)
				{
					// Plane.001 is hidden by zero scale, not deactivated.
					plane.transform.localScale = Vector3.zero;
				}

				// The catwalk is created before the hull's meshes and materials are set, and its
				// Detail material is applied again after lighting. The mesh/material step looks
				// only at direct children of the hull, so the catwalk's own Detail child is not
				// affected by it.
				AdjustBounds(ship, widerActive);
				MoveTwoStoryObjects(ship, widerActive, convertingFromRuntimeWider);
				GameObject? catwalk = CreateTwoStoryCatwalk(melShip, matRef, widerActive);
				ConfigureTwoStoryMeshesAndMaterials(melShip, matRef, widerActive);
				ConfigureTwoStoryLighting(ship, widerActive);
				if (catwalk != null)
				{
					ApplyMaterialSet(catwalk.transform, "Detail", new Material?[] { matRef[3] }, 3);
				}
				AdjustTwoStoryNavmesh(ship, widerActive);
				ShipLayoutBootstrap.Log?.LogInfo("[ShipLayout] Two-story ship layout applied.");
				return true;
			}

			// Index layout: 0-2 vanilla ship materials, 3 rail, 4 wood0, 5 wood1, 6 rubber,
			// 7 catwalk, 8 glass, 9 invisible.
			private static Material?[] BuildMaterialRef(Transform ship, GameObject vanillaInside)
			{
				// The empty default lets a ShipInside without a renderer yield null vanilla slots
				// instead of throwing.
				Material[] baseMats = new Material[0];
				try
				{
					var renderer = vanillaInside.GetComponent<MeshRenderer>();
					if (renderer != null)
					{
						baseMats = renderer.sharedMaterials;
					}
				}
				catch (Exception ex)
				{
					LogSwallowedOnce("BuildMaterialRef.baseMats", ex);
				}

				// The bundle is non-null here because Apply returned earlier otherwise. Any of
				// these loads may still yield null, which leaves that table slot null.
				AssetBundle bundle = _twoStoryBundle!;
				Material rail = bundle.LoadAsset<Material>("Assets/Melanie2StoryShip/Material/Rail.mat");
				Material wood0 = bundle.LoadAsset<Material>("Assets/Melanie2StoryShip/Material/Wood0.mat");
				Material wood1 = bundle.LoadAsset<Material>("Assets/Melanie2StoryShip/Material/Wood1.mat");
				Material rubber = bundle.LoadAsset<Material>("Assets/Melanie2StoryShip/Material/BlackRubber.mat");
				Material glass = bundle.LoadAsset<Material>("Assets/Melanie2StoryShip/Material/Glass.mat");
				Material invis = bundle.LoadAsset<Material>("Assets/Melanie2StoryShip/Material/Invis.mat");

				Material? catwalkMat = null;
				try
				{
					GameObject? catwalk = Find(ship, "CatwalkShip");
					if (catwalk != null)
					{
						var renderer = catwalk.GetComponent<MeshRenderer>();
						if (renderer != null && renderer.sharedMaterials.Length != 0)
						{
							catwalkMat = renderer.sharedMaterials[0];
						}
					}
				}
				catch (Exception ex)
				{
					LogSwallowedOnce("BuildMaterialRef.catwalkMat", ex);
				}
				// A live CatwalkShip's first material wins. Once a wider apply has destroyed the
				// catwalk, the material cached earlier is used.
				if (catwalkMat == null)
				{
					catwalkMat = CachedCatwalkMaterial;
				}

				return new Material?[]
				{
					baseMats.Length != 0 ? baseMats[0] : null,
					baseMats.Length > 1 ? baseMats[1] : null,
					baseMats.Length > 2 ? baseMats[2] : null,
					rail, wood0, wood1, rubber, catwalkMat, glass, invis
				};
			}

			private static void ConfigureTwoStoryMeshesAndMaterials(GameObject melShip, Material?[] matRef, bool widerActive)
			{
				if (melShip == null || matRef == null)
				{
					return;
				}
				// wideIndex selects the normal or wider mesh variant by its place in the asset
				// name, e.g. Floor1.1.0.0.mesh when wider.
				int wideIndex = widerActive ? 1 : 0;
				Transform root = melShip.transform;
				// Single-material children take their tag from their table index. Sets pass an
				// explicit tag index; e.g. Detail gets four materials and the index-2 tag.
				ApplyMaterial(root, "Catwalk0", matRef, 7);
				ApplyMaterialSet(root, "Detail", new Material?[] { matRef[3], matRef[6], matRef[2], matRef[1] }, 2);
				ApplyMaterial(root, "Detail0", matRef, 2);
				ApplyMaterial(root, "Floor0", matRef, 2);
				ApplyMaterialSet(root, "Floor1", new Material?[] { matRef[2], matRef[1] }, 2);
				ApplyMaterial(root, "Rail0", matRef, 3);
				ApplyMaterialSet(root, "Roof0", new Material?[] { matRef[0], matRef[2] }, 0);
				ApplyMaterial(root, "WallOut", matRef, 0);
				ApplyMaterial(root, "WallIn", matRef, 1);
				// Floor1 gets one mesh for both drawing and collision. Detail and the wider Rail1
				// get separate visual (NoClip) and collision (Clip) meshes, and Rail0 gets a
				// visual mesh only.
				AssignMesh(root, "Floor1", $"Assets/Melanie2StoryShip/Mesh/Floor1.{wideIndex}.0.0.mesh", true, true);
				AssignMesh(root, "Detail", $"Assets/Melanie2StoryShip/Mesh/NoClip0.{wideIndex}.0.0.mesh", true, false);
				AssignMesh(root, "Detail", $"Assets/Melanie2StoryShip/Mesh/Clip0.{wideIndex}.0.0.mesh", false, true);
				AssignMesh(root, "Rail0", $"Assets/Melanie2StoryShip/Mesh/NoClip1.{wideIndex}.0.0.mesh", true, false);
				if (widerActive)
				{
					AssignMesh(root, "Rail1", "Assets/Melanie2StoryShip/Mesh/NoClip2.1.0.0.mesh", true, false);
					AssignMesh(root, "Rail1", "Assets/Melanie2StoryShip/Mesh/Clip1.1.0.0.mesh", false, true);
					ApplyMaterial(root, "Rail1", matRef, 3);
				}
			}

			private static GameObject? CreateTwoStoryCatwalk(GameObject melShip, Material?[] matRef, bool widerActive)
			{
				if (melShip == null)
				{
					return null;
				}
				string prefabPath = widerActive
					? "Assets/Melanie2StoryShip/Prefab/ShipWiderCatwalk0.prefab"
					: "Assets/Melanie2StoryShip/Prefab/ShipCatwalk0.prefab";
				GameObject? prefab = LoadPrefab(_twoStoryBundle, prefabPath);
				if (prefab == null)
				{
					ShipLayoutBootstrap.Log?.LogWarning($"[ShipLayout] TwoStory catwalk prefab missing: {prefabPath}");
					return null;
				}
				// Parented to the hull clone and named Catwalk1, one of the names cleared at the
				// start of Apply.
				GameObject catwalk = UnityEngine.Object.Instantiate(prefab, melShip.transform.position, melShip.transform.rotation, melShip.transform);
				catwalk.name = "Catwalk1";
				if (matRef != null)
				{
					ApplyMaterialSet(catwalk.transform, "Detail", new Material?[] { matRef[3] }, 3);
				}
				return catwalk;
			}

			private static void ConfigureTwoStoryLighting(Transform ship, bool widerActive)
			{
				if (ship == null)
				{
					return;
				}
				// Clones from an earlier apply are destroyed by name first, and CloneLocal also
				// replaces any same-named sibling, so repeats do not accumulate.
				string[] stale = new string[]
				{
					"2StoryLight0", "2StoryLight1", "2StoryLight2", "2StoryLight3",
					"2StorySpotlight0", "2StorySpotlight1", "2StorySpotlight2", "2StorySpotlight3",
					"2StoryLamp0", "2StoryLamp1", "2StoryLamp2", "2StoryLamp3"
				};
				foreach (string name in stale)
				{
					DestroyNamedChild(ship, "ShipElectricLights/" + name);
				}

				// The wider variant clones four area lights, four spotlights and four lamps at
				// fixed local positions, and gives the first two area lights and spotlights four
				// times their range. The normal variant clones two of each and doubles only
				// 2StoryLight0's range.
				if (widerActive)
				{
					CloneLocal(ship, "ShipElectricLights/Area Light (4)", "2StoryLight0", new Vector3(850f, 0f, 433f));
					CloneLocal(ship, "ShipElectricLights/Area Light (4)", "2StoryLight1", new Vector3(-600f, 0f, 433f));
					CloneLocal(ship, "ShipElectricLights/Area Light (4)", "2StoryLight2", new Vector3(850f, -720f, -77f));
					CloneLocal(ship, "ShipElectricLights/Area Light (4)", "2StoryLight3", new Vector3(-600f, -720f, -77f));
					CloneLocal(ship, "ShipElectricLights/Area Light (7)", "2StorySpotlight0", new Vector3(850f, 0f, 433f));
					CloneLocal(ship, "ShipElectricLights/Area Light (7)", "2StorySpotlight1", new Vector3(-600f, 0f, 433f));
					CloneLocal(ship, "ShipElectricLights/Area Light (7)", "2StorySpotlight2", new Vector3(850f, -720f, -77f));
					CloneLocal(ship, "ShipElectricLights/Area Light (7)", "2StorySpotlight3", new Vector3(-600f, -720f, -77f));
					CloneLocal(ship, "ShipElectricLights/HangingLamp (3)", "2StoryLamp0", new Vector3(850f, 0f, 500f));
					CloneLocal(ship, "ShipElectricLights/HangingLamp (3)", "2StoryLamp1", new Vector3(-600f, 0f, 500f));
					CloneLocal(ship, "ShipElectricLights/HangingLamp (3)", "2StoryLamp2", new Vector3(850f, -720f, 0f));
					CloneLocal(ship, "ShipElectricLights/HangingLamp (3)", "2StoryLamp3", new Vector3(-600f, -720f, 0f));
					ScaleLightRange(ship, "ShipElectricLights/2StoryLight0", 4f);
					ScaleLightRange(ship, "ShipElectricLights/2StoryLight1", 4f);
					ScaleLightRange(ship, "ShipElectricLights/2StorySpotlight0", 4f);
					ScaleLightRange(ship, "ShipElectricLights/2StorySpotlight1", 4f);
					return;
				}

				CloneLocal(ship, "ShipElectricLights/Area Light (3)", "2StoryLight0", new Vector3(800f, 0f, 500f));
				CloneLocal(ship, "ShipElectricLights/Area Light (3)", "2StoryLight1", new Vector3(-600f, 0f, 500f));
				CloneLocal(ship, "ShipElectricLights/Area Light (7)", "2StorySpotlight0", new Vector3(800f, 0f, 315f));
				CloneLocal(ship, "ShipElectricLights/Area Light (7)", "2StorySpotlight1", new Vector3(-600f, 0f, 315f));
				CloneLocal(ship, "ShipElectricLights/HangingLamp (2)", "2StoryLamp0", new Vector3(800f, 0f, 500f));
				CloneLocal(ship, "ShipElectricLights/HangingLamp (2)", "2StoryLamp1", new Vector3(-600f, 0f, 500f));
				ScaleLightRange(ship, "ShipElectricLights/2StoryLight0", 2f);
			}

			private static void CloneLocal(Transform ship, string sourcePath, string newName, Vector3 localPosition)
			{
				GameObject? source = Find(ship, sourcePath);
				if (source == null || source.transform.parent == null)
				{
					return;
				}
				// Any sibling already using the new name is destroyed, so only the fresh clone
				// holds that name once the frame ends.
				Transform existing = source.transform.parent.Find(newName);
				if (existing != null)
				{
					UnityEngine.Object.Destroy(existing.gameObject);
				}
				GameObject clone = UnityEngine.Object.Instantiate(source, source.transform.parent);
				clone.name = newName;
				clone.transform.localPosition = localPosition;
				// The clone is forced active with its Light and MeshRenderer enabled, whatever
				// state the source was in.
				clone.SetActive(true);
				var light = clone.GetComponent<Light>();
				if (light != null)
				{
					light.enabled = true;
				}
				var renderer = clone.GetComponent<MeshRenderer>();
				if (renderer != null)
				{
					renderer.enabled = true;
				}
			}

			private static void AddLocal(Transform ship, string path, Vector3 delta)
			{
				GameObject? go = Find(ship, path);
				if (go != null)
				{
					go.transform.localPosition += delta;
				}
			}

			/// <summary>
			/// Per-transform record of the local position each AddLocalOnce shift produced. It
			/// lives for the whole session.
			/// </summary>
			private static readonly Dictionary<Transform, Vector3> ShiftedPositions = new Dictionary<Transform, Vector3>();

			private static void AddLocalOnce(Transform ship, string path, Vector3 delta)
			{
				GameObject? go = Find(ship, path);
				if (go == null)
				{
					return;
				}
				// Skips an object still sitting exactly where its last shift left it. E.g. z 0
				// shifted by +5 records 5, and a repeat apply that finds z 5 does nothing. If
				// something moved the object to 2, the shift applies again and gives 7.
				if (ShiftedPositions.TryGetValue(go.transform, out Vector3 shifted) && go.transform.localPosition == shifted)
				{
					return;
				}
				go.transform.localPosition += delta;
				ShiftedPositions[go.transform] = go.transform.localPosition;
			}

			private static void SetSprite(Transform ship, string path, string spriteAssetPath)
			{
				GameObject? go = Find(ship, path);
				SpriteRenderer? spriteRenderer = go != null ? go.GetComponent<SpriteRenderer>() : null;
				// The sprite is replaced only when both the renderer and the bundle sprite exist.
				Sprite sprite = _twoStoryBundle!.LoadAsset<Sprite>(spriteAssetPath);
				if (spriteRenderer != null && sprite != null)
				{
					spriteRenderer.sprite = sprite;
				}
			}

			private static void ScaleLightRange(Transform ship, string path, float multiplier)
			{
				GameObject? go = Find(ship, path);
				Light? light = go != null ? go.GetComponent<Light>() : null;
				if (light != null)
				{
					// Multiplies the current range, so two calls on one light compound. The
					// lighting step calls it only on clones it has just created.
					light.range *= multiplier;
				}
			}

			private static void DestroyNamedChild(Transform ship, string path)
			{
				GameObject? go = Find(ship, path);
				if (go != null)
				{
					UnityEngine.Object.Destroy(go);
				}
			}

			private static void ApplyMaterial(Transform parent, string childName, Material?[] matRef, int index)
			{
				// Out-of-range indices are ignored; otherwise the index doubles as the tag index
				// for the single material.
				if (matRef == null || index < 0 || index >= matRef.Length)
				{
					return;
				}
				ApplyMaterialSet(parent, childName, new Material?[] { matRef[index] }, index);
			}

			private static void ApplyMaterialSet(Transform parent, string childName, Material?[] mats, int tagIndex)
			{
				if (parent == null || mats == null)
				{
					return;
				}
				Transform child = parent.Find(childName);
				if (child == null)
				{
					return;
				}
				var renderer = child.GetComponent<MeshRenderer>();
				if (renderer == null)
				{
					return;
				}
				// Replaces the whole material array, then sets the child's tag from tagIndex.
				renderer.sharedMaterials = mats!;
				child.gameObject.tag = MaterialTagForIndex(tagIndex);
			}

			private static string MaterialTagForIndex(int index)
			{
				// Tag by table index: 4, 5 and 8 give Wood, 6 and 9 Untagged, 7 Catwalk. Every
				// other index, including vanilla slots 0 to 3, gives Aluminum.
				switch (index)
				{
					case 4:
					case 5:
					case 8:
						return "Wood";
					case 6:
					case 9:
						return "Untagged";
					case 7:
						return "Catwalk";
					default:
						return "Aluminum";
				}
			}

			private static void AssignMesh(Transform parent, string childName, string meshAssetPath, bool assignFilter, bool assignCollider)
			{
				if (parent == null || string.IsNullOrWhiteSpace(meshAssetPath))
				{
					return;
				}
				Transform child = parent.Find(childName);
				if (child == null)
				{
					return;
				}
				// A missing mesh is logged and skipped; neither filter nor collider is touched.
				Mesh mesh = _twoStoryBundle!.LoadAsset<Mesh>(meshAssetPath);
				if (mesh == null)
				{
					ShipLayoutBootstrap.Log?.LogWarning($"[ShipLayout] TwoStory mesh missing: {meshAssetPath}");
					return;
				}
				if (assignFilter)
				{
					var filter = child.GetComponent<MeshFilter>();
					if (filter != null)
					{
						filter.sharedMesh = mesh;
					}
				}
				if (assignCollider)
				{
					var collider = child.GetComponent<MeshCollider>();
					if (collider != null)
					{
						// A collider that gets a mesh is also forced enabled and non-trigger, so
						// it blocks movement.
						collider.sharedMesh = mesh;
						collider.enabled = true;
						collider.isTrigger = false;
					}
				}
			}

			private static void ApplyMaterial(Transform parent, string childName, Material?[] mats, int hullIndex, int floorIndex)
			{
				if (parent == null || mats == null)
				{
					return;
				}
				Transform child = parent.Find(childName);
				if (child == null)
				{
					return;
				}
				var renderer = child.GetComponent<MeshRenderer>();
				if (renderer == null)
				{
					return;
				}
				try
				{
					// Builds a two-slot array, hull index first and floor index second. An index
					// past the end leaves its slot null, and assignment errors are only logged at
					// Debug.
					renderer.sharedMaterials = new Material[]
					{
						mats.Length > hullIndex ? mats[hullIndex]! : null!,
						mats.Length > floorIndex ? mats[floorIndex]! : null!
					};
				}
				catch (Exception ex)
				{
					ShipLayoutBootstrap.Log?.LogDebug($"[ShipLayout] Material assign failed for {childName}: {ex.Message}");
				}
			}

			private static void AdjustBounds(Transform ship, bool widerActive)
			{
				BoxCollider? shipBounds = FindCollider(ship, "ShipBoundsTrigger");
				BoxCollider? innerRoom = FindCollider(ship, "ShipInnerRoomBoundsTrigger");
				BoxCollider? strictInnerRoom = FindCollider(ship, "ShipStrictInnerRoomBoundsTrigger");
				// Both variants share heights and widths. The wider one moves each center 1 unit
				// toward -z and deepens each box by 8 units along z, e.g. ship bounds 22.5 deep
				// against 14.5.
				if (widerActive)
				{
					ApplyLocal(shipBounds, new Vector3(1.5f, 9.2f, -6.2f), new Vector3(23.8f, 20.2f, 22.5f));
					ApplyLocal(innerRoom, new Vector3(1.4f, 6.8f, -6.7f), new Vector3(17.6f, 15.4f, 17f));
					ApplyLocal(strictInnerRoom, new Vector3(1.3f, 6.6f, -6.7f), new Vector3(15.7f, 14f, 14f));
					return;
				}
				ApplyLocal(shipBounds, new Vector3(1.5f, 9.2f, -5.2f), new Vector3(23.8f, 20.2f, 14.5f));
				ApplyLocal(innerRoom, new Vector3(1.4f, 6.8f, -5.7f), new Vector3(17.6f, 15.4f, 9f));
				ApplyLocal(strictInnerRoom, new Vector3(1.3f, 6.6f, -5.7f), new Vector3(15.7f, 14f, 6f));
			}

			private static void ApplyLocal(BoxCollider? col, Vector3 pos, Vector3 scale)
			{
				if (col == null)
				{
					return;
				}
				col.transform.localPosition = pos;
				col.transform.localScale = scale;
			}

			private static void MoveTwoStoryObjects(Transform ship, bool widerActive, bool convertingFromRuntimeWider)
			{
				if (widerActive)
				{
					// Runs only when converting a live wider layout. The wider apply's reparenting
					// and OutsideShipRoom shift are undone first, so the moves below start from
					// vanilla placement.
					if (convertingFromRuntimeWider)
					{
						NormalizePriorWiderStateForTwoStory(ship);
					}
					DestroyNamedChild(ship, "Nerf");
					SetSprite(ship, "Square", "Assets/Melanie2StoryShip/Texture2D/ShipMapWider.asset");
					MoveToPoint(ship, "ShipElectricLights/Area Light (4)", new Vector3(-600f, 720f, -77f));
					MoveToPoint(ship, "ShipElectricLights/Area Light (5)", new Vector3(850f, 720f, -77f));
					MoveToPoint(ship, "ShipElectricLights/Area Light (7)", new Vector3(-600f, 720f, -77f));
					MoveToPoint(ship, "ShipElectricLights/Area Light (8)", new Vector3(850f, 720f, -77f));
					MoveToPoint(ship, "ShipElectricLights/HangingLamp (3)", new Vector3(850f, 720f, 0f));
					MoveToPoint(ship, "ShipElectricLights/HangingLamp (4)", new Vector3(-600f, 720f, 0f));
					MoveToPoint(ship, "ShipModels2b/ChargeStation", new Vector3(-7.2f, 1.25f, -1.9f));
					SetAngles(ship, "ShipModels2b/ChargeStation", new Vector3(-90f, 0f, 127f));
					MoveToPoint(ship, "ScavengerModelSuitParts/OxyCharger", new Vector3(5f, -2.7f, 15.5f));
					MoveToPoint(ship, "ScavengerModelSuitParts/Circle.002", new Vector3(5f, -2.7f, 15.8f));
					MoveToPoint(ship, "ShipModels2b/AirFilterThing", new Vector3(5.5f, 2.6f, 1.7f));
					MoveToPoint(ship, "ShipModels2b/Light (1)", new Vector3(4.77f, 3.25f, -10.85f));
					MoveToPoint(ship, "ShipModels2b/Light (3)", new Vector3(5.2f, 3.1f, -2.7f));
					MoveToPoint(ship, "Cube.005", new Vector3(0.6f, 3.25f, 2f));
					MoveToPoint(ship, "Cube.006", new Vector3(0.3f, 3.25f, 2f));
					MoveToPoint(ship, "GiantCylinderMagnet", new Vector3(1f, 2.5f, -15f));
					MoveToPoint(ship, "MagnetLever", new Vector3(-7.5f, 1.5f, -14f));
					SetAngles(ship, "MagnetLever", new Vector3(90f, 0f, 180f));
					MoveToPoint(ship, "MeterBoxDevice.001", new Vector3(-4.3f, 1f, 1.4f));
					MoveToPoint(ship, "Pipework2.002", new Vector3(-4.9f, 1.5f, -14.8f));
					MoveToPoint(ship, "AnimatedShipDoor/HangarDoorButtonPanel", new Vector3(-3.42f, 2.2f, -4.25f));
					SetAngles(ship, "AnimatedShipDoor/HangarDoorButtonPanel", new Vector3(90f, 0f, 0f));
					// AddLocalOnce is relative, but skips an object still at the position its
					// previous shift left it in.
					AddLocalOnce(ship, "OutsideShipRoom", Vector3.forward * 5f);
					// Adds a copy of OutsideShipRoom at local (0, 5, 2). CloneLocal replaces any
					// copy left by a previous apply.
					CloneLocal(ship, "OutsideShipRoom", "OutsideShipRoom0", new Vector3(0f, 5f, 2f));
					AddLocalOnce(ship, "SideMachineryLeft", Vector3.back * 5f + Vector3.left * 3f);
					AddLocalOnce(ship, "SideMachineryRight", Vector3.forward * 5f);
					AddLocalOnce(ship, "StickyNoteItem", Vector3.back * 5f);
					AddLocalOnce(ship, "ThrusterBackRight", Vector3.forward * 5f);
					AddLocalOnce(ship, "ThrusterBackLeft", Vector3.back * 5f);
					AddLocalOnce(ship, "ThrusterFrontRight", Vector3.forward * 5f);
					AddLocalOnce(ship, "ThrusterFrontLeft", Vector3.back * 5f);
					AddLocalOnce(ship, "VentEntrance", Vector3.back * 5f);
				}
				else
				{
					// In the non-wider two-story layout, the map sprite, some props and lights get
					// their own fixed placements, and Cube.005/Cube.006 are disabled.
					SetSprite(ship, "Square", "Assets/Melanie2StoryShip/Texture2D/ShipMap.asset");
					Disable(ship, "Cube.005");
					Disable(ship, "Cube.006");
					MoveToPoint(ship, "ShipElectricLights/Area Light (4)", new Vector3(-600f, 720f, -77f));
					MoveToPoint(ship, "ShipElectricLights/Area Light (7)", new Vector3(-600f, 720f, -77f));
					MoveToPoint(ship, "ShipModels2b/ChargeStation", new Vector3(4.194f, 1.25f, -3.788f));
					RotateAroundY(ship, "ShipModels2b/ChargeStation", -61.5f);
					MoveToPoint(ship, "ShipModels2b/Light (3)", new Vector3(0.2f, 3.1f, -2.7f));
					MoveToPoint(ship, "GiantCylinderMagnet", new Vector3(1f, 2.5f, -10f));
					MoveToPoint(ship, "MeterBoxDevice.001", new Vector3(-4.3f, 1f, -1.6f));
					MoveToPoint(ship, "Pipework2.002", new Vector3(-4.9f, 1.5f, -9.8f));
				}

				// Shared by both variants: trigger and ladder poses come from the layout's table.
				// After that, the monitor screen and a set of props get fixed placements and
				// vanilla rails, catwalk and wall pieces are disabled.
				ApplyRoomTriggersAndLadders(ship, widerActive ? ShipLayoutType.WiderAndTwoStory : ShipLayoutType.TwoStory);
				MoveToPoint(ship, "ShipModels2b/MonitorWall/SingleScreen", new Vector3(-11.95f, -1.3f, -0.3f));
				SetAngles(ship, "ShipModels2b/MonitorWall/SingleScreen", new Vector3(-90f, 64.3f, 180f));
				foreach (string name in new[]
				{
					"CatwalkShip", "CatwalkRailLining", "CatwalkRailLiningB", "CatwalkUnderneathSupports",
					"ShipRails", "ShipRailPosts", "Railing", "wall_left", "WallInsulator", "WallInsulator2"
				})
				{
					Disable(ship, name);
				}
				MoveToPoint(ship, "Cube.007", new Vector3(12.75f, 4f, -8f));
				MoveToPoint(ship, "Cube.008", new Vector3(12.75f, 4f, -7.75f));
				MoveToPoint(ship, "ShipModels2b/Cube.005 (1)", new Vector3(-5f, 2.8f, -12f));
				MoveToPoint(ship, "ShipModels2b/Cube.005 (2)", new Vector3(-5f, 2.8f, -5f));
				MoveToPoint(ship, "ShipModels2b/Light", new Vector3(-5.9f, 3f, -3.05f));
				SetAngles(ship, "ShipModels2b/Light", new Vector3(-90f, 0f, 129f));
				MoveToPoint(ship, "ShipModels2b/Light (2)", new Vector3(-4.9f, 3f, -11.4f));
			}

			private static void ApplyRoomTriggersAndLadders(Transform ship, ShipLayoutType layout)
			{
				// Counts every trigger and ladder pose applied, and gathers unresolved paths for
				// the single summary log.
				int setCount = 0;
				List<string>? missing = null;

				IReadOnlyList<TwoStoryTriggerPose> triggers = TwoStoryRoomTriggers.For(layout);
				for (int i = 0; i < triggers.Count; i++)
				{
					TwoStoryTriggerPose pose = triggers[i];
					Transform target = ship.Find(pose.Path);
					if (target == null)
					{
						(missing ??= new List<string>()).Add(pose.Path);
						continue;
					}
					ApplyTriggerPose(target, in pose);
					setCount++;
				}

				// Runs between the trigger table and the ladders; the word it returns goes into
				// the summary.
				string cloneState = ApplyOutsideShipClone(ship, layout);

				IReadOnlyList<TwoStoryLadderPose> ladders = TwoStoryRoomTriggers.LaddersFor(layout);
				for (int i = 0; i < ladders.Count; i++)
				{
					TwoStoryLadderPose ladder = ladders[i];
					Transform target = ship.Find(ladder.Path);
					if (target == null)
					{
						(missing ??= new List<string>()).Add(ladder.Path);
						continue;
					}
					target.localPosition = new Vector3(ladder.PX, ladder.PY, ladder.PZ);
					// Every ladder gets a position. Yaw is written only when the pose sets it, and
					// then pitch and roll are zeroed.
					if (ladder.SetsYaw)
					{
						target.localEulerAngles = new Vector3(0f, ladder.Yaw, 0f);
					}
					setCount++;
				}

				Transform ladderShort = ship.Find(TwoStoryRoomTriggers.FrontLadderPath);
				string yaw = ladderShort != null ? ladderShort.localEulerAngles.y.ToString("F1") : "n/a";
				ShipLayoutBootstrap.Log?.LogInfo(
					$"[ShipLayout] Room triggers ported from 2 Story Ship 2.2.14 for {layout}: " +
					$"set={setCount} missing=[{(missing != null ? string.Join(", ", missing) : string.Empty)}] clone={cloneState} LadderShort yaw={yaw}");
			}

			private static string ApplyOutsideShipClone(Transform ship, ShipLayoutType layout)
			{
				// Result words for the log: none (no clone for this layout), reused (a clone from
				// an earlier apply was repositioned), missing-source, or created. Reuse keeps
				// repeat applies from stacking copies.
				if (!TwoStoryRoomTriggers.TryGetClone(layout, out TwoStoryTriggerPose pose))
				{
					return "none";
				}
				Transform existing = ship.Find(pose.Path);
				if (existing != null)
				{
					ApplyTriggerPose(existing, in pose);
					return "reused";
				}
				Transform source = ship.Find(TwoStoryRoomTriggers.CloneSourcePath);
				if (source == null || source.parent == null)
				{
					return "missing-source";
				}
				GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, source.parent);
				clone.name = TwoStoryRoomTriggers.CloneName;
				ApplyTriggerPose(clone.transform, in pose);
				return "created";
			}

			private static void ApplyTriggerPose(Transform trigger, in TwoStoryTriggerPose pose)
			{
				trigger.localPosition = new Vector3(pose.PX, pose.PY, pose.PZ);
				trigger.localScale = new Vector3(pose.SX, pose.SY, pose.SZ);
				// SetActive is called only when the state actually differs.
				if (trigger.gameObject.activeSelf != pose.Active)
				{
					trigger.gameObject.SetActive(pose.Active);
				}
			}

			private static void NormalizePriorWiderStateForTwoStory(Transform ship)
			{
				// Undoes the wider apply's parenting of these two objects under the side machinery
				// and its +5 local z shift of OutsideShipRoom.
				ReparentNamedToShip(ship, "Pipework2.002");
				ReparentNamedToShip(ship, "MeterBoxDevice.001");
				AddLocal(ship, "OutsideShipRoom", Vector3.back * 5f);
				ShipLayoutBootstrap.Log?.LogInfo("[ShipLayout] Normalized prior Wider runtime state for 2Story-compatible combo.");
			}

			private static void ReparentNamedToShip(Transform ship, string objectName)
			{
				if (ship == null || string.IsNullOrWhiteSpace(objectName))
				{
					return;
				}
				GameObject? go = FindSceneObjectByName(objectName);
				// A direct child of the ship needs nothing. Otherwise it is reparented with its
				// world pose kept.
				if (go == null || go.transform.parent == ship)
				{
					return;
				}
				go.transform.SetParent(ship, true);
			}

			private static void AdjustTwoStoryNavmesh(Transform ship, bool widerActive)
			{
				GameObject navmesh = GameObject.Find("PlayerShipNavmesh");
				if (navmesh == null)
				{
					return;
				}
				foreach (Transform child in navmesh.transform)
				{
					// Children with a NavMeshModifier are deactivated, except Cube (6). The else
					// branch is reached only by children without a modifier, so ShipLadder3's link
					// is turned off only when it has no NavMeshModifier.
					if (child.GetComponent<NavMeshModifier>() != null && child.name != "Cube (6)")
					{
						child.gameObject.SetActive(false);
					}
					else if (child.name == "ShipLadder3")
					{
						var link = child.GetComponent<OffMeshLink>();
						if (link != null)
						{
							link.activated = false;
						}
					}
				}

				GameObject offMeshLinks = GameObject.Find("NavMeshColliders/OffMeshLinks");
				if (offMeshLinks == null)
				{
					return;
				}
				// Link start uses a fixed local point. For the end, a 10-unit downward ray is cast
				// from endProbe as its origin; the hit point, or the end transform's current world
				// position when nothing is hit, is written as the end transform's local position.
				Vector3 startPos = widerActive ? new Vector3(0f, -1f, 4.8f) : new Vector3(0f, -1f, 1.8f);
				Vector3 endProbe = widerActive ? new Vector3(0f, -1f, 6.5f) : new Vector3(0f, 0f, 3.5f);
				foreach (Transform child in offMeshLinks.transform)
				{
					var link = child.GetComponent<OffMeshLink>();
					if (link == null || child.name != "ShipLadder")
					{
						continue;
					}
					Vector3 endPos = link.endTransform != null ? link.endTransform.position : Vector3.zero;
					if (Physics.Raycast(endProbe, Vector3.down, out RaycastHit hit, 10f))
					{
						endPos = hit.point;
					}
					if (link.endTransform != null)
					{
						link.endTransform.localPosition = endPos;
					}
					if (link.startTransform != null)
					{
						link.startTransform.localPosition = startPos;
					}
					link.costOverride = 0f;
					// Makes the link pick up its moved start and end transforms.
					link.UpdatePositions();
				}
			}
		}

		#endregion

		#region FixLayout (wall-mounted / dynamic-object placement)

		/// <summary>
		/// Post-layout fixer: places wall-mounted ship objects, speakers and custom posters for the
		/// active layout, plus repair and diagnostic helpers.
		/// </summary>
		private static class LayoutFixer
		{
			private const string HangarShipPath = "Environment/HangarShip/";

			internal static void FixWallMountedObjects(Transform ship, bool widerActive, bool twoStoryActive)
			{
				if (!widerActive && !twoStoryActive)
				{
					return;
				}
				ShipLayoutBootstrap.Log?.LogDebug("[ShipLayoutFix] Running wall-mounted object placement fix.");

				// Wider placements, with or without two-story, are absolute. In the combined
				// layout the sticky note is not placed here and stays where the two-story object
				// pass shifted it. Pure two-story only offsets the sticky note, once.
				if (widerActive)
				{
					PlaceLocal(ship, "ClipboardManual", new Vector3(5.15f, 1.75f, -9.39f));
					PlaceLocal(ship, "LightSwitchContainer", new Vector3(1.5f, 2f, -4.25f));
					NeutralizeMirroredScale(ship, "LightSwitchContainer");
					PlaceLocal(ship, "StickyNoteItem", twoStoryActive ? (Vector3?)null : new Vector3(0.65f, 1.75f, -9.34f));
					PlaceShipSpeaker(ship, new Vector3(0f, 3.18f, -9.18f));
				}
				else if (twoStoryActive)
				{
					OffsetLocal(ship, "StickyNoteItem", Vector3.back * 5f);
				}

				if (widerActive)
				{
					ApplyCustomPosterLayout(ship, twoStoryActive);
				}

				// Posters are only logged here, on every layout; on non-wider layouts they stay
				// where they are.
				Transform posters = ship.Find("CustomPosters");
				if (posters != null)
				{
					foreach (Transform poster in posters)
					{
						if (poster == null)
						{
							continue;
						}
						ShipLayoutBootstrap.Log?.LogDebug($"[ShipLayoutFix] CustomPoster '{poster.name}' left at local={poster.localPosition}, rot={poster.localEulerAngles}");
					}
				}
			}

			private static void PlaceLocal(Transform ship, string objName, Vector3? localPosition)
			{
				// A null position means leave this object alone; inactive objects are skipped too.
				if (!localPosition.HasValue)
				{
					return;
				}
				GameObject? go = FindShipObject(ship, objName);
				if (go == null || !go.activeInHierarchy)
				{
					return;
				}
				go.transform.localPosition = localPosition.Value;
				CountMovedObject();
				ShipLayoutBootstrap.Log?.LogDebug($"[ShipLayoutFix] Placed '{objName}' at local={go.transform.localPosition:F3}");
			}

			// Rewrites an even-count mirrored scale as a positive scale plus a 180° rotation.
			private static void NeutralizeMirroredScale(Transform ship, string objName)
			{
				GameObject? go = FindShipObject(ship, objName);
				if (go == null)
				{
					return;
				}
				Transform t = go.transform;
				Vector3 scale = t.localScale;
				// Two negative axes equal a 180° turn about the remaining positive axis. E.g.
				// scale (-1, -1, 2) has x and y negative, so the axis is z. The rotation gains
				// 180° about local z and the scale becomes (1, 1, 2).
				int negativeAxes = (scale.x < 0f ? 1 : 0) + (scale.y < 0f ? 1 : 0) + (scale.z < 0f ? 1 : 0);
				if (negativeAxes == 0)
				{
					return;
				}
				if (negativeAxes % 2 != 0)
				{
					ShipLayoutBootstrap.Log?.LogWarning(
						$"[ShipLayoutFix] '{objName}' has an odd mirrored scale {scale:F3}; that is a reflection, " +
						"not a rotation, so it is left as authored (Unity collider warnings will persist).");
					return;
				}
				Vector3 axis = scale.x > 0f ? Vector3.right : (scale.y > 0f ? Vector3.up : Vector3.forward);
				t.localRotation = t.localRotation * Quaternion.AngleAxis(180f, axis);
				t.localScale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
				ShipLayoutBootstrap.Log?.LogInfo(
					$"[ShipLayoutFix] '{objName}': rewrote mirrored scale {scale:F3} as positive scale " +
					$"{t.localScale:F3} plus a 180° turn about {axis:F0}.");
			}

			// Offsets an object once; a marker component prevents repeated offsets on later refits.
			private static void OffsetLocal(Transform ship, string objName, Vector3 delta)
			{
				GameObject? go = FindShipObject(ship, objName);
				if (go == null || !go.activeInHierarchy)
				{
					return;
				}
				// The marker stays on the object, so later refits skip it. A freshly created
				// object without the marker is offset again.
				if (go.GetComponent<LayoutPlacementMarker>() != null)
				{
					return;
				}
				go.transform.localPosition += delta;
				go.AddComponent<LayoutPlacementMarker>();
				CountMovedObject();
				ShipLayoutBootstrap.Log?.LogDebug($"[ShipLayoutFix] Offset '{objName}' by {delta:F3}; local={go.transform.localPosition:F3}");
			}

			private static void MoveAllNamedLike(Transform ship, string nameFragment, Vector3 localPosition, bool keepOriginalX)
			{
				if (ship == null)
				{
					return;
				}
				foreach (Transform t in ship.GetComponentsInChildren<Transform>(true))
				{
					// Case-insensitive substring match over every active descendant. With
					// keepOriginalX the object's own local x survives. Positions are written in
					// each object's parent space, not the ship's.
					if (t == null || t == ship || t.name.IndexOf(nameFragment, StringComparison.OrdinalIgnoreCase) < 0 || !t.gameObject.activeInHierarchy)
					{
						continue;
					}
					Vector3 target = localPosition;
					if (keepOriginalX)
					{
						target.x = t.localPosition.x;
					}
					t.localPosition = target;
					CountMovedObject();
					ShipLayoutBootstrap.Log?.LogDebug($"[ShipLayoutFix] Placed speaker-like object '{t.name}' at local={t.localPosition:F3}");
				}
			}

			private static void PlaceShipSpeaker(Transform ship, Vector3 shipLocalPosition)
			{
				if (ship == null)
				{
					return;
				}
				// The first pass writes parent-local positions by name. The next two place objects
				// in ship-local space and keep each target's ship-local x. E.g. target (0, 3.18,
				// -9.18) and a speaker at ship-local x 1.2 gives (1.2, 3.18, -9.18) in ship space.
				MoveAllNamedLike(ship, "Speaker", shipLocalPosition, true);

				// The round's speaker audio source is placed even when its name does not contain
				// "speaker".
				AudioSource? speakerSource = StartOfRound.Instance != null ? StartOfRound.Instance.speakerAudioSource : null;
				if (speakerSource != null)
				{
					PlaceTransformInShipLocal(ship, speakerSource.transform, shipLocalPosition, true, "StartOfRound.speakerAudioSource");
				}

				foreach (Transform t in ship.GetComponentsInChildren<Transform>(true))
				{
					if (t == null || t == ship || t.name.IndexOf("speaker", StringComparison.OrdinalIgnoreCase) < 0)
					{
						continue;
					}
					if (!t.gameObject.scene.IsValid() || !t.gameObject.activeInHierarchy || !IsDescendantOf(t, ship))
					{
						continue;
					}
					// Only speaker-named objects with an AudioSource, or with a MeshRenderer
					// somewhere below, are moved, so bare name-matching helpers are left out.
					if (t.GetComponent<AudioSource>() != null || t.GetComponentInChildren<MeshRenderer>(true) != null)
					{
						PlaceTransformInShipLocal(ship, t, shipLocalPosition, true, $"speaker-like '{t.name}'");
					}
				}
			}

			private static void PlaceTransformInShipLocal(Transform ship, Transform target, Vector3 shipLocalPosition, bool preserveLocalX, string label)
			{
				if (ship == null || target == null)
				{
					return;
				}
				Vector3 current = ship.InverseTransformPoint(target.position);
				Vector3 desired = shipLocalPosition;
				if (preserveLocalX)
				{
					desired.x = current.x;
				}
				// Writes the world position, so the result does not depend on the target's parent.
				target.position = ship.TransformPoint(desired);
				ShipLayoutBootstrap.Log?.LogDebug($"[ShipLayoutFix] Placed {label} at shipLocal={desired:F3}, world={target.position:F3}");
			}

			private static bool IsDescendantOf(Transform child, Transform parent)
			{
				// The starting transform itself counts, so a node is its own descendant.
				for (Transform t = child; t != null; t = t.parent)
				{
					if (t == parent)
					{
						return true;
					}
				}
				return false;
			}

			private static void ApplyCustomPosterLayout(Transform ship, bool twoStoryActive)
			{
				Transform posters = ship.Find("CustomPosters");
				if (posters == null)
				{
					return;
				}
				int moved = 0;
				// Each poster has one placement for the combined layout and one for the pure wider
				// layout, both in ship space.
				ApplyPoster(ship, posters, new PosterPlacement("Poster1",
					twoStoryActive ? new Vector3(5.4012f, 2.9407f, -18.9355f) : new Vector3(4.6877f, 2.9407f, -19.62f),
					twoStoryActive ? new Vector3(0f, 231.1166f, 0f) : new Vector3(0f, 118.2274f, 0f),
					new Vector3(0.6391f, 0.4882f, 2f)), ref moved);
				ApplyPoster(ship, posters, new PosterPlacement("Poster2",
					twoStoryActive ? new Vector3(5.9419f, 2.4776f, -6.5299f) : new Vector3(6.4202f, 2.4776f, -10.8218f),
					twoStoryActive ? new Vector3(0f, 270f, 0f) : Vector3.zero,
					new Vector3(0.7296f, 0.4896f, 1f)), ref moved);
				ApplyPoster(ship, posters, new PosterPlacement("Poster3",
					twoStoryActive ? new Vector3(10.1364f, 2.8591f, -22.4808f) : new Vector3(9.9186f, 2.8591f, -17.4716f),
					new Vector3(0f, 180f, 356.3345f),
					new Vector3(0.7487f, 1.0539f, 1f)), ref moved);
				ApplyPoster(ship, posters, new PosterPlacement("Poster4",
					twoStoryActive ? new Vector3(5.9419f, 2.5963f, -8.2335f) : new Vector3(5.5699f, 2.5963f, -10.3268f),
					twoStoryActive ? new Vector3(0f, 270f, 2.68f) : new Vector3(0f, 62.0324f, 2.6799f),
					new Vector3(0.7289f, 0.9989f, 1f)), ref moved);

				Transform? poster5 = FindDirectChild(posters, "Poster5");
				// Model detection reads the current scale before ApplyPoster overwrites it. Both
				// placements keep the answer stable across refits: Poster5's vanilla scale x 0.465
				// stays under 0.51 and the other 0.5516 stays over. For tips, 46.76 stays over 5
				// and 0.8596 stays under.
				bool poster5Vanilla = poster5 != null && poster5.localScale.x < 0.51f;
				ApplyPoster(ship, posters, GetPoster5Placement(twoStoryActive, poster5Vanilla), ref moved);

				Transform? tips = FindDirectChild(posters, "CustomTips");
				bool tipsVanilla = tips != null && tips.localScale.x > 5f;
				ApplyPoster(ship, posters, GetTipsPlacement(twoStoryActive, tipsVanilla), ref moved);

				ShipLayoutBootstrap.Log?.LogDebug($"[ShipLayoutFix] CustomPosters wide layout applied to {moved} poster(s).");
			}

			private static PosterPlacement GetPoster5Placement(bool twoStoryActive, bool vanillaModel)
			{
				if (twoStoryActive)
				{
					if (!vanillaModel)
					{
						return new PosterPlacement("Poster5", new Vector3(5.8425f, 2.5882f, -19.9712f), new Vector3(0f, 270f, 359.8f), new Vector3(0.5516f, 0.769f, 1f));
					}
					return new PosterPlacement("Poster5", new Vector3(5.8554f, 2.5882f, -19.9712f), new Vector3(359.4623f, 68.8888f, 180f), new Vector3(0.465f, 0.71f, 1f));
				}
				if (!vanillaModel)
				{
					return new PosterPlacement("Poster5", new Vector3(5.3602f, 2.5882f, -18.3793f), new Vector3(0f, 118.0114f, 359.8f), new Vector3(0.5516f, 0.769f, 1f));
				}
				return new PosterPlacement("Poster5", new Vector3(5.3602f, 2.5882f, -18.3492f), new Vector3(357.7245f, 277.6282f, 180f), new Vector3(0.465f, 0.71f, 1f));
			}

			private static PosterPlacement GetTipsPlacement(bool twoStoryActive, bool vanillaModel)
			{
				if (twoStoryActive)
				{
					if (!vanillaModel)
					{
						return new PosterPlacement("CustomTips", new Vector3(2.9911f, 2.8174f, -11.7254f), new Vector3(0f, 0f, 358.6752f), new Vector3(0.8596f, 1.2194f, 1f));
					}
					return new PosterPlacement("CustomTips", new Vector3(8.147f, 2.399426f, -21.929f), new Vector3(-270.38f, -321.026f, 219.239f), new Vector3(46.75954f, 100f, 70.89838f));
				}
				if (!vanillaModel)
				{
					return new PosterPlacement("CustomTips", new Vector3(3.0947f, 2.8174f, -6.7252f), new Vector3(0f, 0f, 358.6752f), new Vector3(0.8596f, 1.2194f, 1f));
				}
				return new PosterPlacement("CustomTips", new Vector3(7.7417f, 2.4171f, -16.9514f), new Vector3(90f, 180f, 0f), new Vector3(46.75954f, 100f, 70.89838f));
			}

			private static void ApplyPoster(Transform ship, Transform parent, PosterPlacement placement, ref int moved)
			{
				if (ship == null)
				{
					return;
				}
				Transform? poster = FindDirectChild(parent, placement.Name);
				if (poster == null || !poster.gameObject.activeInHierarchy)
				{
					return;
				}
				// The ship-local pose is converted to world space, so the poster's parent does not
				// matter; scale is local. Only active posters are moved and counted.
				Vector3 worldPos = ship.TransformPoint(placement.LocalPosition);
				Quaternion worldRot = ship.rotation * Quaternion.Euler(placement.LocalEulerAngles);
				poster.position = worldPos;
				poster.rotation = worldRot;
				poster.localScale = placement.Scale;
				moved++;
				ShipLayoutBootstrap.Log?.LogDebug(
					$"[ShipLayoutFix] CustomPoster '{placement.Name}' placed at shipLocal={placement.LocalPosition:F3}, world={worldPos:F3}, " +
					$"localRot={placement.LocalEulerAngles:F1}, worldRot={poster.eulerAngles:F1}, scale={placement.Scale:F3}");
			}

			private static Transform? FindDirectChild(Transform parent, string childName)
			{
				if (parent == null)
				{
					return null;
				}
				// An exact child name wins. Otherwise the first direct child whose name starts
				// with it, case-insensitively, is used.
				Transform exact = parent.Find(childName);
				if (exact != null)
				{
					return exact;
				}
				for (int i = 0; i < parent.childCount; i++)
				{
					Transform child = parent.GetChild(i);
					if (child != null && child.name.StartsWith(childName, StringComparison.OrdinalIgnoreCase))
					{
						return child;
					}
				}
				return null;
			}

			private static GameObject? FindShipObject(Transform ship, string objName)
			{
				// Search order: the path under the ship, which also sees inactive objects, then
				// the hangar scene path, then the bare name. The last two find only active
				// objects.
				if (ship != null)
				{
					Transform child = ship.Find(objName);
					if (child != null)
					{
						return child.gameObject;
					}
				}
				GameObject go = GameObject.Find(HangarShipPath + objName);
				if (go != null)
				{
					return go;
				}
				return GameObject.Find(objName);
			}

			private static void FixObjectAgainstNearestWall(Transform ship, string objName, Vector3 mountDirection)
			{
				GameObject go = GameObject.Find(HangarShipPath + objName);
				if (go == null)
				{
					go = GameObject.Find(objName);
					if (go == null)
					{
						return;
					}
				}
				if (!go.activeInHierarchy)
				{
					ShipLayoutBootstrap.Log?.LogDebug($"[ShipLayoutFix] '{objName}' is inactive; skipping wall placement.");
					return;
				}

				Vector3 origin = go.transform.position;
				string parentPath = go.transform.parent != null ? GetTransformPath(go.transform.parent) : "(root)";
				ShipLayoutBootstrap.Log?.LogDebug($"[ShipLayoutFix] Fixing '{objName}': worldPos={origin:F3}, localPos={go.transform.localPosition:F3}, parent={parentPath}");

				// Casts 5 units along the mount direction, its opposite and the six axis
				// directions, keeps the closest hit, and sets the object 0.05 units off that
				// surface along its normal.
				Vector3[] directions = new Vector3[]
				{
					mountDirection, -mountDirection, Vector3.forward, Vector3.back,
					Vector3.left, Vector3.right, Vector3.up, Vector3.down
				};
				float bestDistance = float.MaxValue;
				RaycastHit bestHit = default(RaycastHit);
				bool found = false;
				for (int i = 0; i < directions.Length; i++)
				{
					if (Physics.Raycast(origin, directions[i], out RaycastHit hit, 5f) && hit.distance < bestDistance)
					{
						bestDistance = hit.distance;
						bestHit = hit;
						found = true;
					}
				}

				if (found && bestDistance < 5f)
				{
					Vector3 newPos = bestHit.point + bestHit.normal * 0.05f;
					go.transform.position = newPos;
					string? wallName = bestHit.collider != null ? bestHit.collider.name : null;
					ShipLayoutBootstrap.Log?.LogDebug($"[ShipLayoutFix]   -> moved flush to wall: newWorldPos={newPos:F3}, newLocalPos={go.transform.localPosition:F3}, dist={bestDistance:F3}, wallObj='{wallName}'");
					return;
				}
				ShipLayoutBootstrap.Log?.LogWarning("[ShipLayoutFix]   -> no wall found within 5m; keeping original position.");
			}

			internal static void FixCombinedLayoutLighting(Transform ship)
			{
				ShipLayoutBootstrap.Log?.LogInfo("[ShipLayoutFix] Fixing combined Wider+2Story lighting.");
				Transform? lights = GameObject.Find("Environment/HangarShip/ShipElectricLights")?.transform;
				if (lights == null)
				{
					return;
				}
				int disabled = 0;
				int capped = 0;

				// Extended _left/_right light copies have light and renderer disabled, not
				// destroyed; these suffix checks are case-sensitive.
				for (int i = lights.childCount - 1; i >= 0; i--)
				{
					Transform child = lights.GetChild(i);
					string name = child.name;
					if (!name.EndsWith("_left") && !name.EndsWith("_right"))
					{
						continue;
					}
					var light = child.GetComponent<Light>();
					if (light != null)
					{
						light.enabled = false;
						disabled++;
					}
					var renderer = child.GetComponent<MeshRenderer>();
					if (renderer != null)
					{
						renderer.enabled = false;
					}
				}

				foreach (Light light in lights.GetComponentsInChildren<Light>(true))
				{
					if (light == null)
					{
						continue;
					}
					// Lights above world height 500 are disabled. The rest have intensity over 8
					// capped to 5, range over 40 cut to 25, and any color channel outside 0 to 2
					// reset to white, each change counted once.
					if (light.transform.position.y > 500f)
					{
						if (light.enabled)
						{
							light.enabled = false;
							disabled++;
						}
						continue;
					}
					if (light.intensity > 8f)
					{
						light.intensity = Mathf.Min(light.intensity, 5f);
						capped++;
					}
					if (light.range > 40f)
					{
						light.range = Mathf.Min(light.range, 25f);
						capped++;
					}
					Color c = light.color;
					if (c.r > 2f || c.g > 2f || c.b > 2f || c.r < 0f || c.g < 0f || c.b < 0f)
					{
						light.color = Color.white;
						capped++;
					}
					light.useColorTemperature = false;
				}

				foreach (Transform child in lights)
				{
					if (!child.name.StartsWith("2Story") && !child.name.StartsWith("3Story"))
					{
						continue;
					}
					var light = child.GetComponent<Light>();
					if (light != null && light.enabled)
					{
						light.useColorTemperature = false;
					}
				}

				ShipLayoutBootstrap.Log?.LogInfo($"[ShipLayoutFix] Combined lighting fix: disabled {disabled} excess lights, capped {capped} excessive values.");
			}

			internal static void FixCombinedLayoutMaterials(Transform ship)
			{
				ShipLayoutBootstrap.Log?.LogInfo("[ShipLayoutFix] Fixing combined layout materials (pink railing fix).");
				GameObject? melShip = ship.Find("MelanieShip_MITEZO")?.gameObject;
				if (melShip == null)
				{
					ShipLayoutBootstrap.Log?.LogWarning("[ShipLayoutFix] MelanieShip_MITEZO not found; material fix skipped.");
					return;
				}
				Material? fallback = FindFallbackMaterial(ship);
				if (fallback == null)
				{
					ShipLayoutBootstrap.Log?.LogWarning("[ShipLayoutFix] No fallback material found; skipping pink material fix.");
					return;
				}

				int fixedCount = 0;
				foreach (MeshRenderer renderer in melShip.GetComponentsInChildren<MeshRenderer>(true))
				{
					if (renderer == null)
					{
						continue;
					}
					Material[] mats = renderer.sharedMaterials;
					if (mats == null || mats.Length == 0)
					{
						continue;
					}
					// A renderer with any unusable slot is rewritten slot by slot, keeping good
					// materials and filling the rest with the fallback. Renderers whose slots are
					// all usable are untouched.
					bool broken = false;
					for (int i = 0; i < mats.Length; i++)
					{
						if (!IsUsableMaterial(mats[i]))
						{
							broken = true;
							break;
						}
					}
					if (!broken)
					{
						continue;
					}
					Material[] replaced = new Material[mats.Length];
					for (int i = 0; i < mats.Length; i++)
					{
						replaced[i] = IsUsableMaterial(mats[i]) ? mats[i] : fallback;
					}
					renderer.sharedMaterials = replaced;
					fixedCount++;
					string? parentName = renderer.transform.parent != null ? renderer.transform.parent.name : null;
					ShipLayoutBootstrap.Log?.LogInfo($"[ShipLayoutFix] Fixed null/error materials on '{renderer.name}' in '{parentName}'");
				}

				GameObject? catwalk = ship.Find("Catwalk1")?.gameObject;
				if (catwalk != null)
				{
					foreach (MeshRenderer renderer in catwalk.GetComponentsInChildren<MeshRenderer>(true))
					{
						if (renderer == null)
						{
							continue;
						}
						Material[] mats = renderer.sharedMaterials;
						// Catwalk renderers are checked on their first slot only. When that slot
						// is missing, the array becomes the single fallback material.
						if (mats == null || mats.Length == 0 || mats[0] == null)
						{
							renderer.sharedMaterials = new Material[] { fallback };
							fixedCount++;
							ShipLayoutBootstrap.Log?.LogInfo($"[ShipLayoutFix] Fixed null material on catwalk renderer '{renderer.name}'");
						}
					}
				}
				ShipLayoutBootstrap.Log?.LogInfo($"[ShipLayoutFix] Material fix: replaced materials on {fixedCount} renderers.");
			}

			private static bool IsUsableMaterial(Material material)
			{
				// A missing material, a missing shader or Unity's error shader all count as
				// unusable.
				return material != null && material.shader != null && material.shader.name != "Hidden/InternalErrorShader";
			}

			private static Material? FindFallbackMaterial(Transform ship)
			{
				// Fallback order: the vanilla ShipInside's first material, then CatwalkShip's,
				// then the first material found under ShipBoth_MITEZO. Returns null when none
				// exists.
				GameObject inside = GameObject.Find("Environment/HangarShip/ShipInside");
				if (inside != null)
				{
					Material? mat = FirstSharedMaterial(inside.GetComponent<MeshRenderer>());
					if (mat != null)
					{
						return mat;
					}
				}

				GameObject? catwalk = GameObject.Find("Environment/HangarShip/CatwalkShip");
				if (catwalk == null)
				{
					catwalk = ship.Find("CatwalkShip")?.gameObject;
				}
				if (catwalk != null)
				{
					Material? mat = FirstSharedMaterial(catwalk.GetComponent<MeshRenderer>());
					if (mat != null)
					{
						return mat;
					}
				}

				GameObject? shipBoth = ship.Find("ShipBoth_MITEZO")?.gameObject;
				if (shipBoth != null)
				{
					foreach (MeshRenderer renderer in shipBoth.GetComponentsInChildren<MeshRenderer>())
					{
						Material? mat = FirstSharedMaterial(renderer);
						if (mat != null)
						{
							return mat;
						}
					}
				}
				return null;
			}

			private static Material? FirstSharedMaterial(MeshRenderer? renderer)
			{
				if (renderer == null || renderer.sharedMaterials == null || renderer.sharedMaterials.Length == 0 || renderer.sharedMaterials[0] == null)
				{
					return null;
				}
				return renderer.sharedMaterials[0];
			}

			internal static void FixSecondFloorCollision(Transform ship)
			{
				ShipLayoutBootstrap.Log?.LogInfo("[ShipLayoutFix] Fixing second-floor collision.");
				GameObject? melShip = ship.Find("MelanieShip_MITEZO")?.gameObject;
				if (melShip == null)
				{
					ShipLayoutBootstrap.Log?.LogWarning("[ShipLayoutFix] MelanieShip_MITEZO not found; collision fix skipped.");
					return;
				}
				bool anyFixed = false;
				FixFloorCollider(melShip.transform, "Floor1", ref anyFixed);
				FixFloorCollider(melShip.transform, "Rail1", ref anyFixed);
				// The Room layer is applied only when the project defines it (NameToLayer returns
				// -1 otherwise), down to 3 levels below the hull.
				int roomLayer = LayerMask.NameToLayer("Room");
				if (roomLayer >= 0)
				{
					SetLayerRecursive(melShip.transform, roomLayer, 3);
				}
				if (!anyFixed)
				{
					ShipLayoutBootstrap.Log?.LogInfo("[ShipLayoutFix] Second-floor colliders found valid; no fix needed.");
				}
			}

			private static void FixFloorCollider(Transform root, string childName, ref bool anyFixed)
			{
				Transform child = root.Find(childName);
				if (child == null)
				{
					return;
				}
				// Looks for a collider on the child first, then below it. With none, a BoxCollider
				// sized to the child's localScale is added.
				Collider collider = child.GetComponent<Collider>();
				if (collider == null)
				{
					collider = child.GetComponentInChildren<Collider>();
					if (collider == null)
					{
						ShipLayoutBootstrap.Log?.LogWarning($"[ShipLayoutFix] {childName}: no Collider found; adding BoxCollider.");
						var box = child.gameObject.AddComponent<BoxCollider>();
						box.size = child.localScale;
						collider = box;
						anyFixed = true;
					}
				}
				if (!collider.enabled)
				{
					collider.enabled = true;
					ShipLayoutBootstrap.Log?.LogInfo($"[ShipLayoutFix] {childName}: enabled disabled collider.");
					anyFixed = true;
				}
				if (collider.isTrigger)
				{
					collider.isTrigger = false;
					ShipLayoutBootstrap.Log?.LogInfo($"[ShipLayoutFix] {childName}: set isTrigger=false.");
					anyFixed = true;
				}

				// A MeshCollider without a mesh borrows the child's own MeshFilter mesh, then one
				// from a descendant.
				MeshCollider? meshCollider = collider as MeshCollider;
				if (meshCollider != null && meshCollider.sharedMesh == null)
				{
					var filter = child.GetComponent<MeshFilter>();
					if (filter != null && filter.sharedMesh != null)
					{
						meshCollider.sharedMesh = filter.sharedMesh;
						ShipLayoutBootstrap.Log?.LogInfo($"[ShipLayoutFix] {childName}: assigned sharedMesh from MeshFilter.");
						anyFixed = true;
					}
					else
					{
						var childFilter = child.GetComponentInChildren<MeshFilter>();
						if (childFilter != null && childFilter.sharedMesh != null)
						{
							meshCollider.sharedMesh = childFilter.sharedMesh;
							ShipLayoutBootstrap.Log?.LogInfo($"[ShipLayoutFix] {childName}: assigned sharedMesh from child MeshFilter.");
							anyFixed = true;
						}
						else
						{
							ShipLayoutBootstrap.Log?.LogWarning($"[ShipLayoutFix] {childName}: MeshCollider has null sharedMesh and no MeshFilter found.");
						}
					}
				}

				if (!child.gameObject.activeSelf)
				{
					child.gameObject.SetActive(true);
					ShipLayoutBootstrap.Log?.LogInfo($"[ShipLayoutFix] {childName}: activated inactive GameObject.");
					anyFixed = true;
				}
				ShipLayoutBootstrap.Log?.LogInfo($"[ShipLayoutFix] {childName}: enabled={collider.enabled}, isTrigger={collider.isTrigger}, sharedMesh={meshCollider?.sharedMesh?.name ?? "N/A"}, layer={child.gameObject.layer}");
			}

			private static void SetLayerRecursive(Transform root, int layer, int maxDepth)
			{
				if (root == null || maxDepth < 0)
				{
					return;
				}
				// Objects named Floor, Rail or Nav, and any object with a Collider, take the
				// layer. maxDepth 3 covers the root and three levels below: root at 3, children 2,
				// grandchildren 1, great-grandchildren 0, and the next call returns.
				if (root.name.StartsWith("Floor") || root.name.StartsWith("Rail") || root.name.StartsWith("Nav"))
				{
					root.gameObject.layer = layer;
				}
				if (root.GetComponent<Collider>() != null)
				{
					root.gameObject.layer = layer;
				}
				for (int i = 0; i < root.childCount; i++)
				{
					SetLayerRecursive(root.GetChild(i), layer, maxDepth - 1);
				}
			}

			internal static void LogDiagnostics(Transform ship)
			{
				ShipLayoutBootstrap.Log?.LogDebug("[ShipLayoutFix] === Layout Diagnostics ===");

				// Logs wall-mounted objects, both hull clones, Floor1's collider and totals for
				// the ship lights; nothing is changed.
				foreach (string objName in new string[] { "ClipboardManual", "LightSwitchContainer", "StickyNoteItem", "Speaker", "Speaker (1)", "Speaker (2)" })
				{
					GameObject go = GameObject.Find(HangarShipPath + objName);
					if (go == null)
					{
						go = GameObject.Find(objName);
					}
					if (go == null)
					{
						ShipLayoutBootstrap.Log?.LogDebug($"[ShipLayoutFix] '{objName}': NOT FOUND in scene.");
						continue;
					}
					string parentPath = GetTransformPath(go.transform.parent);
					string state = go.activeInHierarchy ? "active" : "INACTIVE";
					string layerName = LayerMask.LayerToName(go.layer);
					ShipLayoutBootstrap.Log?.LogDebug(
						$"[ShipLayoutFix] '{objName}': worldPos={go.transform.position:F3}, localPos={go.transform.localPosition:F3}, " +
						$"rot={go.transform.localEulerAngles:F1}, parent=[{parentPath}], {state}, layer={layerName}");
				}

				GameObject? shipBoth = ship.Find("ShipBoth_MITEZO")?.gameObject;
				if (shipBoth != null)
				{
					ShipLayoutBootstrap.Log?.LogDebug($"[ShipLayoutFix] ShipBoth_MITEZO: active={shipBoth.activeSelf}, layer={LayerMask.LayerToName(shipBoth.layer)}, childCount={shipBoth.transform.childCount}");
				}

				GameObject? melShip = ship.Find("MelanieShip_MITEZO")?.gameObject;
				if (melShip != null)
				{
					ShipLayoutBootstrap.Log?.LogDebug($"[ShipLayoutFix] MelanieShip_MITEZO: active={melShip.activeSelf}, layer={LayerMask.LayerToName(melShip.layer)}, childCount={melShip.transform.childCount}");
					Transform floor1 = melShip.transform.Find("Floor1");
					if (floor1 != null)
					{
						Collider collider = floor1.GetComponent<Collider>();
						MeshCollider? meshCollider = collider as MeshCollider;
						ShipLayoutBootstrap.Log?.LogDebug(
							$"[ShipLayoutFix]   Floor1: hasCollider={collider != null}, enabled={collider?.enabled}, isTrigger={collider?.isTrigger}, " +
							$"sharedMesh={meshCollider?.sharedMesh?.name ?? "N/A"}, active={floor1.gameObject.activeSelf}");
					}
				}

				Transform? lights = GameObject.Find("Environment/HangarShip/ShipElectricLights")?.transform;
				if (lights != null)
				{
					Light[] all = lights.GetComponentsInChildren<Light>(true);
					int active = 0;
					int hidden = 0;
					float maxIntensity = 0f;
					float maxRange = 0f;
					for (int i = 0; i < all.Length; i++)
					{
						if (all[i].enabled)
						{
							active++;
						}
						else
						{
							hidden++;
						}
						if (all[i].intensity > maxIntensity)
						{
							maxIntensity = all[i].intensity;
						}
						if (all[i].range > maxRange)
						{
							maxRange = all[i].range;
						}
					}
					ShipLayoutBootstrap.Log?.LogDebug($"[ShipLayoutFix] ShipElectricLights: total={all.Length}, active={active}, hidden={hidden}, maxIntensity={maxIntensity:F1}, maxRange={maxRange:F1}");
				}

				ShipLayoutBootstrap.Log?.LogDebug("[ShipLayoutFix] === End Diagnostics ===");
			}

			private static string GetTransformPath(Transform t)
			{
				if (t == null)
				{
					return "(null)";
				}
				// Builds the path root-first, e.g. Environment/HangarShip/ShipModels2b.
				string path = t.name;
				while (t.parent != null)
				{
					t = t.parent;
					path = t.name + "/" + path;
				}
				return path;
			}

			/// <summary>
			/// Empty marker that OffsetLocal adds to record that an object has already been offset.
			/// </summary>
			private sealed class LayoutPlacementMarker : MonoBehaviour
			{
			}

			/// <summary>
			/// Ship-local position, local Euler angles and local scale for one poster, looked up by
			/// name under CustomPosters.
			/// </summary>
			private struct PosterPlacement
			{
				internal string Name;
				internal Vector3 LocalPosition;
				internal Vector3 LocalEulerAngles;
				internal Vector3 Scale;

				internal PosterPlacement(string name, Vector3 localPosition, Vector3 localEulerAngles, Vector3 scale)
				{
					Name = name;
					LocalPosition = localPosition;
					LocalEulerAngles = localEulerAngles;
					Scale = scale;
				}
			}
		}

		#endregion
	}
}
