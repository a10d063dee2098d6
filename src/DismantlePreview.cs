/*
 * Estimates, over several frames, two building-support previews: how many other pieces would fall
 * if the hovered removable piece were destroyed, and whether the current placement ghost would
 * have enough support. Both run as iterators that Tick and TickPlacement advance for a small time
 * slice each frame, with a deadline and a retry delay. Removal analysis grows a graph of touching
 * pieces from overlap boxes, solves it with and without the target, and counts the difference.
 * Private game fields and methods are reached through reflection and delegates built once at type
 * load. DrawUI draws the status badges and DrawWorld draws red outline boxes around the pieces
 * that would be lost.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;
namespace ValheimBuildCamera;
internal sealed class DismantlePreview : IDisposable {
	/// <summary>
	/// MaxPieces caps graph nodes and MaxContacts caps support edges per node and contacts per
	/// placement check; reaching either marks the result incomplete instead of silently truncating
	/// it.
	/// </summary>
	private const int MaxPieces = 2048, MaxContacts = 96;
	private static readonly FieldInfo BoundsField = Field("m_bounds"), CollidersField = Field("m_colliders"), Mask = Field("s_rayMask"), ForceCOM = Field("m_forceCorrectCOMCalculation");
	/// <summary>
	/// The element type of the per-piece bounds list is taken from the field's generic argument, so
	/// its position, size and rotation fields can be read for each overlap box.
	/// </summary>
	private static readonly Type BoundType = BoundsField.FieldType.GetGenericArguments()[0];
	private static readonly FieldInfo BoundPos = AccessTools.Field(BoundType, "m_pos"), BoundSize = AccessTools.Field(BoundType, "m_size"), BoundRot = AccessTools.Field(BoundType, "m_rot");
	private static readonly Properties MaterialProperties = AccessTools.MethodDelegate<Properties>(AccessTools.Method(typeof(WearNTear), "GetMaterialProperties"));
	private static readonly Action<WearNTear> Setup = AccessTools.MethodDelegate<Action<WearNTear>>(AccessTools.Method(typeof(WearNTear), "SetupColliders"));
	private static readonly Func<WearNTear, Vector3> COM = AccessTools.MethodDelegate<Func<WearNTear, Vector3>>(AccessTools.Method(typeof(WearNTear), "GetCOM"));
	private static readonly Func<WearNTear, float> Support = AccessTools.MethodDelegate<Func<WearNTear, float>>(AccessTools.Method(typeof(WearNTear), "GetSupport"));
	private static readonly Func<Vector3, WearNTear, Collider, Vector3> Point = AccessTools.MethodDelegate<Func<Vector3, WearNTear, Collider, Vector3>>(AccessTools.Method(typeof(WearNTear), "FindSupportPoint"));
	private static readonly AccessTools.FieldRef<Player, Piece> HoveredPiece = AccessTools.FieldRefAccess<Player, Piece>("m_hoveringPiece");
	private static readonly FieldInfo GhostField = AccessTools.Field(typeof(Player), "m_placementGhost"), StatusField = AccessTools.Field(typeof(Player), "m_placementStatus");
	private static FieldInfo Field(string name) => AccessTools.Field(typeof(WearNTear), name);
	/// <summary>
	/// Shared overlap buffer; a query that fills all 512 slots may have dropped hits, so it is
	/// flagged as incomplete.
	/// </summary>
	private readonly Collider[] overlaps = new Collider[512];
	/// <summary>
	/// pieces and indices stay aligned with graph.Nodes: a piece's list index is its node index,
	/// and index 0 is always the target.
	/// </summary>
	private readonly List<WearNTear> pieces = new();
	private readonly Dictionary<WearNTear, int> indices = new();
	private readonly List<Bounds> highlights = new();
	private readonly Stopwatch clock = new();
	private readonly HashSet<string> incompleteReasons = new();
	private bool meshDirty = true;
	/// <summary>
	/// Each outline box adds 12 edges of 2 vertices, so the cap of 256 highlights needs 6144
	/// entries and these lists do not have to grow.
	/// </summary>
	private readonly List<Vector3> outlineVertices = new(6168);
	private readonly List<Color> outlineColors = new(6168);
	private readonly List<int> outlineIndices = new(6168);
	private readonly GUIContent warningContent = new();
	private delegate void Properties(WearNTear piece, out float maximum, out float minimum, out float horizontal, out float vertical);
	/// <summary>
	/// Setting partial makes Analyze end with the cannot-calculate text rather than a count that
	/// could be wrong.
	/// </summary>
	private void Incomplete(string reason) { partial = true; incompleteReasons.Add(reason); }
	private void ReportIncomplete() {
		// Throttles the warning to at most one line per 30 seconds of unscaled time.
		if (Time.unscaledTime < nextIncompleteLog) return;
		nextIncompleteLog = Time.unscaledTime + 30f;
		Debug.LogWarning("[Build Camera] Collapse preview incomplete for " + (target ? target.name : "removed piece") + "; scanned=" + pieces.Count + "; reasons=" + string.Join(", ", incompleteReasons));
	}
	internal void Clear() {
		work?.Dispose(); work = null; target = null; text = null; affectedCount = null; highlights.Clear(); meshDirty = true;
		pieces.Clear(); indices.Clear();
	}
	internal void Tick(Player player, Camera camera, float rayDistance) {
		if (faulted) return;
		try {
			var ghost = GhostField.GetValue(player) as GameObject;
			ignoredGhost = ghost ? ghost.transform : null;
			var hovered = HoveredPiece(player); WearNTear candidate = null;
			if (hovered && hovered.m_canBeRemoved && !IsPlacementGhost(hovered.transform)) { candidate = hovered.GetComponent<WearNTear>(); removalAnchor = hovered.transform.position; }
			if (!candidate) { Clear(); return; }
			// A new target resets everything and sets due to now, so analysis starts in this same
			// frame.
			if (candidate != target) { Clear(); target = candidate; due = Time.unscaledTime; text = "Remove: checking…"; affectedCount = null; }
			if (work == null && Time.unscaledTime >= due) {
				highlights.Clear(); meshDirty = true; pieces.Clear(); indices.Clear(); partial = false; incompleteReasons.Clear(); text = "Remove: checking…"; affectedCount = null;
				// The whole analysis gets six seconds of wall time, however many frames that
				// spans.
				work = Analyze().GetEnumerator(); expires = Time.unscaledTime + 6f;
			}
			if (work != null) {
				clock.Restart();
				// Each MoveNext runs only to the next yield, and yields sit inside the inner
				// loops, so a slice can stop between single overlap hits; a finished run is
				// repeated 3 seconds later while the same piece stays hovered.
				while (clock.Elapsed.TotalMilliseconds < 1.5) {
					if (!work.MoveNext()) { work.Dispose(); work = null; due = Time.unscaledTime + 3f; break; }
				}
				// On the deadline the partial work is dropped and a retry is scheduled after 5
				// seconds.
				if (work != null && Time.unscaledTime > expires) {
					work.Dispose(); work = null; due = Time.unscaledTime + 5f;
					highlights.Clear(); meshDirty = true; text = "Cannot calculate affected pieces"; affectedCount = null; Incomplete("six-second work deadline"); ReportIncomplete();
				}
			}
		} catch (Exception ex) {
			// faulted makes every later Tick return at once, while DrawUI still shows this text.
			Clear(); faulted = true; text = "Dismantle preview unavailable — see log";
			Debug.LogWarning("[Build Camera] Dismantle preview disabled for this session; camera remains available. " + ex);
		}
	}
	/// <summary>
	/// Returns the existing index for a known piece, -1 once MaxPieces is reached, and otherwise
	/// appends a node so the index matches graph.Nodes.
	/// </summary>
	private int Add(WearNTear p, CollapseForecast graph) {
		if (indices.TryGetValue(p, out int existing)) return existing;
		if (pieces.Count >= MaxPieces) { Incomplete("connected piece limit"); return -1; }
		int i = pieces.Count; pieces.Add(p); indices.Add(p, i); graph.Nodes.Add(new CollapseForecast.Node()); return i;
	}
	private IEnumerable<int> Analyze() {
		// A piece that gives no support to others cannot bring anything down, so the answer is 0
		// without scanning.
		if (!target.m_supports) { affectedCount = 0; text = "Destroying will affect 0 other pieces"; yield break; }
		var graph = new CollapseForecast(); Add(target, graph);
		var poses = new List<Vector3>(); var rotations = new List<Quaternion>(); var directions = new List<Vector3>(MaxContacts); var below = new List<int>(MaxContacts);
		var seen = new HashSet<Collider>(); int mask = (int)Mask.GetValue(null), terrain = LayerMask.NameToLayer("terrain");
		// Add appends neighbours while this loop runs, so pieces.Count grows and the loop walks
		// the contact graph breadth-first from the target.
		for (int i = 0; i < pieces.Count; i++) {
			var current = pieces[i];
			// A piece destroyed mid-scan makes the graph stale; the run ends with no count and
			// Tick restarts it after 3 seconds.
			if (!current) { text = "Remove: checking…"; affectedCount = null; yield break; }
			poses.Add(current.transform.position); rotations.Add(current.transform.rotation);
			var netView = current.GetComponent<ZNetView>();
			// Pieces without a valid network view or outside the active area are treated as fixed
			// and given their maximum support.
			var inactive = !netView || !netView.IsValid() || (ZNetScene.instance && ZNetScene.instance.OutsideActiveArea(current.transform.position));
			var node = graph.Nodes[i];
			MaterialProperties(current, out node.Maximum, out node.Minimum, out var horizontal, out var vertical);
			node.CanCollapse = current.m_noSupportWear && !inactive; node.Fixed = !current.m_noSupportWear || inactive;
			node.FixedSupport = inactive ? node.Maximum : Support(current);
			// Fixed pieces other than the target become graph nodes but are not expanded, so the
			// search does not walk past them.
			if (node.Fixed && i != 0) { yield return i; continue; }
			// Collision geometry is built on demand when either list is missing or the bounds list
			// is empty.
			if (BoundsField.GetValue(current) == null || CollidersField.GetValue(current) == null || ((System.Collections.ICollection)BoundsField.GetValue(current)).Count == 0) Setup(current);
			var bounds = BoundsField.GetValue(current) as System.Collections.IEnumerable; var colliders = CollidersField.GetValue(current) as Collider[];
			if (bounds == null || colliders == null) { Incomplete("missing collision geometry"); continue; }
			var center = COM(current); directions.Clear(); below.Clear(); seen.Clear();
			foreach (var b in bounds) {
				int count = Physics.OverlapBoxNonAlloc((Vector3)BoundPos.GetValue(b), (Vector3)BoundSize.GetValue(b), overlaps, (Quaternion)BoundRot.GetValue(b), mask);
				if (count == overlaps.Length) Incomplete("overlap buffer limit");
				yield return i;
				for (int c = 0; c < count; c++) { yield return c; var collider = overlaps[c];
					// Skips the placement ghost, rigidbodies, triggers, the piece's own colliders
					// and colliders already handled for this piece.
					if (!collider || IsPlacementGhost(collider.transform) || collider.attachedRigidbody || collider.isTrigger || Array.IndexOf(colliders, collider) >= 0 || !seen.Add(collider))
						continue;
					// Terrain, or any solid collider not belonging to a piece, grounds the node.
					if (collider.gameObject.layer == terrain) { node.Grounded = true; continue; }
					var neighbor = collider.GetComponentInParent<WearNTear>(); if (!neighbor) { node.Grounded = true; continue; }
					int neighborIndex = Add(neighbor, graph);
					// The neighbour is still added as a node even when it gives no support; it
					// just gets no edge.
					if (neighborIndex < 0 || !neighbor.m_supports) continue;
					if (node.Edges.Count >= MaxContacts) { Incomplete("support contact limit"); continue; }
					var neighborCenter = COM(neighbor);
					// Example: centres 2 m apart and horizontal 0.1 give diff 2.1 and factor 1 -
					// 0.1 × 2.1 = 0.79.
					var diff = Vector3.Distance(center, neighborCenter) + 0.1f;
					// Without forced centre-of-mass calculation the shorter of the two distances
					// is used, which can only raise the factor.
					if (!(bool)ForceCOM.GetValue(current)) diff = Mathf.Min(diff, Vector3.Distance(center, neighbor.transform.position) + 0.1f);
					var factor = 1f - horizontal * diff;
					var point = Point(center, neighbor, collider);
					var direction = point - center; var lower = point.y < center.y + 0.05f;
					// For a support point below the centre, angle runs from 0 for a sideways
					// direction to 1 for straight down; a direction with normalized y of -0.5
					// gives Acos(0.5) / (π/2) ≈ 0.67, blending toward the vertical coefficient.
					if (lower && direction.normalized.y < 0f) {
						var angle = Mathf.Acos(1f - Mathf.Abs(direction.normalized.y)) / (Mathf.PI / 2);
						factor = Mathf.Max(factor, 1f - Mathf.Lerp(horizontal, vertical, angle) * diff);
					}
					// The edge index is kept so that Pairs can refer to the lower contacts by
					// edge.
					int edgeIndex = node.Edges.Count;
					node.Edges.Add(new CollapseForecast.Edge {
						Source = neighborIndex, Factor = Mathf.Clamp01(factor),
						Vertical = 1f - vertical * diff
					});
					// Only lower contacts enter the pair test, flattened to the horizontal plane.
					if (!lower) continue; direction.y = 0f; below.Add(edgeIndex); directions.Add(direction);
				}
				yield return i;
			}
			// Lower contacts whose horizontal directions differ by at least 100 degrees, such as
			// supports on opposite sides, are recorded as pairs; the loop is quadratic but bounded
			// by MaxContacts.
			for (int a = 0; a < below.Count; a++) {
				for (int b = a + 1; b < below.Count; b++) {
					if (Vector3.Angle(directions[a], directions[b]) >= 100f) node.Pairs.Add(new CollapseForecast.Pair { A = below[a], B = below[b] });
					yield return a;
				}
			}
			yield return i;
		}
		// The first solve gives a baseline of pieces already failing before the change; only
		// pieces that fail in the second solve, run with the target's index 0, but not in the
		// baseline are counted.
		foreach (var step in graph.Solve(-1)) yield return step;
		if (!graph.Complete) Incomplete("support solver iteration limit");
		var baseline = (bool[])graph.Removed.Clone();
		foreach (var step in graph.Solve(0)) yield return step;
		if (!graph.Complete) Incomplete("support solver iteration limit");
		// The analysis spanned many frames, so any piece that moved, rotated or disappeared since
		// it was scanned makes the result stale and it is discarded.
		for (int i = 0; i < pieces.Count; i++) {
			if (pieces[i] && pieces[i].transform.position.Equals(poses[i]) && pieces[i].transform.rotation.Equals(rotations[i])) continue;
			text = "Remove: checking…"; affectedCount = null; yield break;
		}
		if (partial) { text = "Cannot calculate affected pieces"; affectedCount = null; ReportIncomplete(); yield break; }
		int affected = 0;
		// Starts at 1 to leave the target out of its own count; the count is unbounded but only
		// 256 outline boxes are kept.
		for (int i = 1; i < pieces.Count; i++) if (graph.Removed[i] && !baseline[i]) { affected++; if (highlights.Count < 256) highlights.Add(VisualBounds(pieces[i])); }
		meshDirty = true;
		affectedCount = affected; text = "Destroying will affect " + affected + " other pieces";
	}
	private bool IsPlacementGhost(Transform t) => ignoredGhost && (t == ignoredGhost || t.IsChildOf(ignoredGhost));
	/// <summary>
	/// Unions the world bounds of the piece's non-trigger colliders; with none, a 0.2 m cube at the
	/// piece position is used. any means no collider has been taken yet.
	/// </summary>
	private static Bounds VisualBounds(WearNTear p) {
		var colliders = CollidersField.GetValue(p) as Collider[]; var bounds = new Bounds(p.transform.position, Vector3.one * 0.2f); bool any = true;
		if (colliders != null) foreach (var collider in colliders) if (collider && !collider.isTrigger) { if (any) { bounds = collider.bounds; any = false; } else bounds.Encapsulate(collider.bounds); }
		return bounds;
	}
	internal void DrawUI(Camera camera) {
		// Drawing only on Repaint keeps the badges from being laid out for every other GUI event.
		if (!camera || Event.current.type != EventType.Repaint) return;
		DrawPlacementUI(camera);
		if ((!target && !faulted) || string.IsNullOrEmpty(text)) return;
		// Red for a positive count, green for zero, white while unknown; the removal badge drops
		// 54 scaled pixels when a placement badge is shown so the two stack.
		DrawBadge(camera, removalAnchor, text, affectedCount is > 0 ? new Color(1f, .45f, .35f) : affectedCount == 0 ? new Color(.6f, 1f, .6f) : Color.white,
			string.IsNullOrEmpty(placementText) ? 0f : 54f, ref style, warningContent, ref layoutText, ref layoutWidth, ref layoutHeight, ref warningRect);
	}
	/// <summary>
	/// The ref parameters hold each caller's cached style, text and rect, so two badges can share
	/// this method without sharing layout.
	/// </summary>
	private static void DrawBadge(Camera camera, Vector3 world, string label, Color color, float row, ref GUIStyle badge, GUIContent content, ref string previous, ref int sw, ref int sh, ref Rect rect) {
		// A negative screen z means the anchor is behind the camera, so no badge is drawn.
		if (camera.WorldToScreenPoint(world).z <= 0) return;
		// Scale is relative to 1080 rows: 2160 gives 2, while 720 gives 0.67 and is clamped to
		// 0.75.
		float scale = Mathf.Clamp(Screen.height / 1080f, .75f, 2f);
		badge ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = false, fontStyle = FontStyle.Bold };
		// The text is measured again only when the label or screen size changes.
		if (previous != label || sw != Screen.width || sh != Screen.height) {
			previous = label; sw = Screen.width; sh = Screen.height; content.text = label; badge.fontSize = Mathf.RoundToInt(22f * scale);
			var size = badge.CalcSize(content); rect.width = size.x + 32f * scale; rect.height = Mathf.Max(size.y + 16f * scale, 44f * scale);
		}
		rect.x = 24f * scale; rect.y = Mathf.Clamp(165f * scale + row * scale, 8f, Mathf.Max(8f, Screen.height - rect.height - 8f));
		// GUI colour and enabled state are global, so they are saved here and restored in finally
		// even if drawing throws.
		var previousColor = GUI.color; var previousContent = GUI.contentColor; var previousEnabled = GUI.enabled;
		try {
			GUI.enabled = true; GUI.contentColor = Color.white;
			// The accent follows whichever of red or green dominates the status colour, with white
			// for ties.
			var accent = color.r > color.g ? new Color(1f, .58f, .52f, 1f) : color.g > color.r ? new Color(.65f, 1f, .65f, 1f) : Color.white;
			GUI.color = new Color(.25f, .28f, .3f, 1f); GUI.DrawTexture(rect, Texture2D.whiteTexture);
			var inner = new Rect(rect.x + 1, rect.y + 1, rect.width - 2, rect.height - 2);
			GUI.color = new Color(.025f, .032f, .04f, 1f); GUI.DrawTexture(inner, Texture2D.whiteTexture);
			GUI.color = accent; GUI.DrawTexture(new Rect(rect.x + 1, rect.y + 1, 4 * scale, rect.height - 2), Texture2D.whiteTexture);
			GUI.color = Color.white; badge.normal.textColor = accent; GUI.Label(rect, content, badge);
		} finally { GUI.color = previousColor; GUI.contentColor = previousContent; GUI.enabled = previousEnabled; }
	}
	internal void DrawWorld(Camera camera) {
		// Camera.current must match so the lines are drawn only in this camera's render.
		if (!camera || Camera.current != camera || highlights.Count == 0) return;
		if (!lineMaterial) {
			var shader = Shader.Find("Hidden/Internal-Colored");
			if (!shader) return;
			lineMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
			lineMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
			lineMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
			lineMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
			// Depth test Always and no depth writes let outlines show through the pieces they
			// surround.
			lineMaterial.SetInt("_ZWrite", 0); lineMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
		}
		// The mesh is rebuilt only after highlights change.
		if (meshDirty) {
			if (!outlineMesh) outlineMesh = new Mesh { name = "BuildCamera_CollapseOutlines", hideFlags = HideFlags.HideAndDontSave };
			outlineVertices.Clear(); outlineColors.Clear(); outlineIndices.Clear();
			for (int i = 0; i < highlights.Count; i++) {
				var color = new Color(1f, .15f, .12f, .9f);
				var b = highlights[i];
				var min = b.min; var max = b.max;
				// For each axis, the four edges parallel to it come from the min/max choices on
				// the other two axes, giving 12 edges per box.
				for (int axis = 0; axis < 3; axis++) {
					for (int y = 0; y < 2; y++) for (int z = 0; z < 2; z++) {
						var first = min; var second = min; int a = (axis + 1) % 3, c = (axis + 2) % 3;
						first[a] = second[a] = y == 0 ? min[a] : max[a]; first[c] = second[c] = z == 0 ? min[c] : max[c];
						second[axis] = max[axis]; outlineIndices.Add(outlineVertices.Count); outlineVertices.Add(first); outlineColors.Add(color);
						outlineIndices.Add(outlineVertices.Count); outlineVertices.Add(second); outlineColors.Add(color);
					}
				}
			}
			outlineMesh.Clear(); outlineMesh.SetVertices(outlineVertices); outlineMesh.SetColors(outlineColors);
			outlineMesh.SetIndices(outlineIndices, MeshTopology.Lines, 0, true, 0); meshDirty = false;
		}
		// Vertices are already in world space, so the identity matrix is used.
		if (outlineMesh && lineMaterial.SetPass(0)) Graphics.DrawMeshNow(outlineMesh, Matrix4x4.identity);
	}
	/// <summary>
	/// The mesh and material are created with HideAndDontSave, so they are destroyed here
	/// explicitly.
	/// </summary>
	public void Dispose() { Clear(); ClearPlacement(); if (outlineMesh) UnityEngine.Object.Destroy(outlineMesh); outlineMesh = null; if (lineMaterial) UnityEngine.Object.Destroy(lineMaterial); lineMaterial = null; }
	private WearNTear target;
	private IEnumerator<int> work;
	/// <summary>
	/// due is when the next analysis may start; expires is the deadline for the current one.
	/// </summary>
	private float due, expires;
	private bool partial, faulted;
	private string text;
	private GUIStyle style;
	private Material lineMaterial;
	private float nextIncompleteLog;
	/// <summary>
	/// Set by both Tick and TickPlacement so overlap results ignore the ghost being placed.
	/// </summary>
	private Transform ignoredGhost;
	private Vector3 removalAnchor;
	/// <summary>
	/// Null means the count is unknown or could not be calculated, which also selects the white
	/// badge.
	/// </summary>
	private int? affectedCount;
	private Mesh outlineMesh;
	private string layoutText; private int layoutWidth, layoutHeight; private Rect warningRect;
	private GameObject placementDisplayGhost;
	/// <summary>
	/// placementStarted begins at -1, so the first move clamps placementDue to -0.8 and the check
	/// can start at once.
	/// </summary>
	private GameObject placementGhost; private string placementText; private float placementDue, placementStarted = -1f;
	private Vector3 placementPosition; private Quaternion placementRotation; private Vector3 placementScale;
	/// <summary>
	/// Reused by every placement check to avoid allocating per run.
	/// </summary>
	private HashSet<Collider> placementSeen = new(); private List<Vector3> placementLower = new(MaxContacts); private List<float> placementStrengths = new(MaxContacts);
	private List<Collider> placementColliders = new(32);
	private Stopwatch placementClock = new();
	private GUIStyle placementStyle; private bool placementFault; private Color placementColor;
	private IEnumerator<int> placementWork; private bool? placementResult; private float placementExpires;
	private string placementLayoutText; private int placementLayoutWidth, placementLayoutHeight;
	private Rect placementRect;
	private GUIContent placementContent = new();
	private readonly Collider[] placementHits = new Collider[512];
	internal void ClearPlacement() {
		placementWork?.Dispose(); placementWork = null; placementText = null; placementGhost = null; placementDisplayGhost = null;
		placementColliders.Clear(); placementSeen.Clear(); placementLower.Clear(); placementStrengths.Clear();
	}
	internal void TickPlacement(Player player, bool enabled) {
		if (!enabled || placementFault) { ClearPlacement(); return; }
		try {
			var ghost = GhostField.GetValue(player) as GameObject;
			if (!ghost || !ghost.activeInHierarchy) { ClearPlacement(); return; }
			placementDisplayGhost = ghost; ignoredGhost = ghost.transform;
			// Any placement status other than Valid means the game already refuses the placement,
			// so no support check runs.
			if (Convert.ToInt32(StatusField.GetValue(player)) != (int)Player.PlacementStatus.Valid) {
				placementWork?.Dispose(); placementWork = null; placementGhost = null;
				placementText = "Build: blocked"; placementColor = new Color(1f, .75f, .3f); return;
			}
			// A move over 5 mm (0.000025 is 0.005 squared), a turn over 0.1 degree, a scale change
			// or a different ghost restarts the check.
			bool changed = ghost != placementGhost || placementColliders.Count == 0 || (ghost.transform.position - placementPosition).sqrMagnitude > .000025f || Quaternion.Angle(ghost.transform.rotation, placementRotation) > .1f || ghost.transform.lossyScale != placementScale;
			if (changed) {
				// Pulls the next start to at most 0.2 s after the last one: a check started at
				// 10.0 and finished with due 10.55 restarts at 10.2 once the ghost moves.
				placementDue = Mathf.Min(placementDue, placementStarted + .2f);
				placementWork?.Dispose(); placementWork = null;
				// Colliders, inactive ones included, are collected again only for a new ghost or
				// an empty list, not for every move.
				if (ghost != placementGhost || placementColliders.Count == 0) { placementColliders.Clear(); ghost.GetComponentsInChildren(true, placementColliders); }
				placementGhost = ghost; placementPosition = ghost.transform.position; placementRotation = ghost.transform.rotation; placementScale = ghost.transform.lossyScale;
				placementText = "Build: checking…"; placementColor = Color.white;
			}
			if (placementWork == null) {
				if (Time.unscaledTime < placementDue) return;
				var piece = ghost.GetComponent<WearNTear>();
				placementStarted = Time.unscaledTime; placementDue = placementStarted + .2f;
				// Pieces that take no wear from lack of support need no check and get the positive
				// label at once.
				if (!piece || !piece.m_noSupportWear) { placementText = "Safe"; placementColor = new Color(.55f, 1f, .55f); return; }
				placementResult = null; placementWork = CheckPlacement(piece).GetEnumerator(); placementExpires = Time.unscaledTime + 1f;
			}
			placementClock.Restart();
			// Slices of 0.5 ms with a one-second deadline; a null result means the check was
			// incomplete or queried nothing.
			while (placementClock.Elapsed.TotalMilliseconds < .5) {
				if (!placementWork.MoveNext()) { placementWork.Dispose(); placementWork = null; placementDue = Time.unscaledTime + .5f;
					placementText = placementResult == true ? "Safe" : placementResult == false ? "Not safe" : "Build: support unknown";
					placementColor = placementResult == true ? new Color(.55f, 1f, .55f) : placementResult == false ? new Color(1f, .45f, .35f) : Color.white;
					break; }
			}
			if (placementWork != null && Time.unscaledTime > placementExpires) { placementWork.Dispose(); placementWork = null; placementDue = Time.unscaledTime + 1f; placementText = "Build: support unknown"; placementColor = Color.white; }
		} catch (Exception ex) { placementFault = true; ClearPlacement(); Debug.LogWarning("[Build Camera] Placement support preview disabled; camera remains available. " + ex); }
	}
	/// <summary>
	/// Estimates support as the best value any neighbour offers, using the same distance and angle
	/// factors as Analyze, and sets placementResult only when every query finished within the
	/// limits.
	/// </summary>
	private IEnumerable<int> CheckPlacement(WearNTear ghost) {
		MaterialProperties(ghost, out var maximum, out var minimum, out var horizontal, out var vertical);
		var center = COM(ghost); float best = 0; bool incomplete = false, grounded = false; int queries = 0;
		var seen = placementSeen; var lower = placementLower; var strengths = placementStrengths; seen.Clear(); lower.Clear(); strengths.Clear();
		int mask = (int)Mask.GetValue(null), terrain = LayerMask.NameToLayer("terrain"); bool force = (bool)ForceCOM.GetValue(ghost);
		foreach (var c in placementColliders) {
			if (!c || c.isTrigger || !c.gameObject.activeInHierarchy) continue;
			// At most 32 colliders are queried; more leave the result unknown.
			if (++queries > 32) { incomplete = true; break; }
			if (!QueryBox(c, out var position, out var half, out var rotation)) { incomplete = true; continue; }
			int count = Physics.OverlapBoxNonAlloc(position, half, placementHits, rotation, mask); yield return queries;
			if (count == placementHits.Length) incomplete = true;
			for (int i = 0; i < count; i++) { yield return i;
				var n = placementHits[i];
				if (!n || n.isTrigger || n.attachedRigidbody || IsPlacementGhost(n.transform) || !seen.Add(n)) continue;
				if (seen.Count > MaxContacts) { incomplete = true; break; }
				var piece = n.GetComponentInParent<WearNTear>();
				// Terrain or a collider outside any piece grounds the ghost, which then only needs
				// its own maximum to reach its minimum.
				if (n.gameObject.layer == terrain || !piece) { grounded = true; continue; }
				if (!piece.m_supports) continue;
				var netView = piece.GetComponent<ZNetView>();
				float support = 0;
				// Neighbours without a live network view or outside the active area count with
				// their full maximum support.
				if (!netView || !netView.IsValid() || (ZNetScene.instance && ZNetScene.instance.OutsideActiveArea(piece.transform.position))) {
					MaterialProperties(piece, out var pieceMaximum, out _, out _, out _);
					support = pieceMaximum;
				} else support = Support(piece);
				var neighborCenter = COM(piece); var diff = Vector3.Distance(center, neighborCenter) + 0.1f;
				if (!force) diff = Mathf.Min(diff, Vector3.Distance(center, piece.transform.position) + 0.1f);
				best = Mathf.Max(best, support * (1f - horizontal * diff));
				var point = Point(center, piece, n); var direction = point - center;
				if (point.y < center.y + .05f) {
					if (direction.normalized.y < 0f) {
						var angle = Mathf.Acos(1f - Mathf.Abs(direction.normalized.y)) / (Mathf.PI / 2);
						best = Mathf.Max(best, support * (1f - Mathf.Lerp(horizontal, vertical, angle) * diff));
					}
					// Each lower contact keeps its flattened direction and vertically weighted
					// strength for the pair test below.
					direction.y = 0; lower.Add(direction); strengths.Add(support * (1f - vertical * diff));
				}
			}
		}
		if (!incomplete) {
			// With nothing queried, placementResult stays null and the badge reads unknown.
			if (queries == 0) yield break;
			// Two lower contacts at least 100 degrees apart contribute the average of their
			// strengths.
			for (int a = 0; a < lower.Count; a++) { for (int b = a + 1; b < lower.Count; b++) { if (Vector3.Angle(lower[a], lower[b]) >= 100f) best = Mathf.Max(best, (strengths[a] + strengths[b]) * .5f); yield return a; } }
			placementResult = (grounded ? maximum : Mathf.Min(maximum, best)) >= minimum;
		}
	}
	/// <summary>
	/// Builds an overlap box slightly larger than the collider. A box collider keeps its own
	/// rotation: size 2 at scale 1 gives half (2 + 0.3) / 2 = 1.15. Other shapes use axis-aligned
	/// bounds with 0.15 padding.
	/// </summary>
	private static bool QueryBox(Collider c, out Vector3 position, out Vector3 half, out Quaternion rotation) {
		rotation = Quaternion.identity; position = Vector3.zero; half = Vector3.zero;
		if (c is BoxCollider box) { rotation = c.transform.rotation; position = c.transform.TransformPoint(box.center); half = Vector3.Scale(box.size, c.transform.lossyScale); half = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z)); half = (half + Vector3.one * .3f) * .5f; return true; }
		Bounds b;
		// Disabled colliders report empty bounds, so they are computed from local shape bounds by
		// transforming all eight corners.
		if (c.enabled) b = c.bounds;
		else {
			Bounds local;
			if (c is MeshCollider mesh && mesh.sharedMesh) local = mesh.sharedMesh.bounds;
			else if (c is SphereCollider sphere) local = new Bounds(sphere.center, Vector3.one * sphere.radius * 2f);
			else if (c is CapsuleCollider capsule) {
				// The capsule's long axis is at least its diameter, since the height includes the
				// rounded ends.
				var size = Vector3.one * capsule.radius * 2f; size[capsule.direction] = Mathf.Max(capsule.height, capsule.radius * 2f);
				local = new Bounds(capsule.center, size);
			} else return false;
			b = new Bounds(c.transform.TransformPoint(local.center), Vector3.zero);
			for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2)
				b.Encapsulate(c.transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3(x, y, z))));
		}
		position = b.center; half = b.extents + Vector3.one * .15f;
		return true;
	}
	/// <summary>
	/// The placement badge always takes the top row, at offset 0.
	/// </summary>
	private void DrawPlacementUI(Camera camera) {
		if (!placementDisplayGhost || string.IsNullOrEmpty(placementText)) return;
		DrawBadge(camera, placementDisplayGhost.transform.position, placementText, placementColor, 0f, ref placementStyle, placementContent,
			ref placementLayoutText, ref placementLayoutWidth, ref placementLayoutHeight, ref placementRect);
	}
}
