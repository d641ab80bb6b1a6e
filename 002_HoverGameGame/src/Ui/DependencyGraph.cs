using Godot;

namespace HoverGame.Game.Ui;

/// <summary>A small layered node graph: each node sits at column = longest-prerequisite depth, rows assigned per
/// column, edges drawn as elbows, node boxes coloured by state (owned / available / locked) with a centred label.
/// `NodeActivated` fires when a box is clicked.</summary>
public partial class DependencyGraph : Control
{
	private const float NodeW = 172f;
	private const float NodeH = 48f;
	private const float HGap = 64f;
	private const float VGap = 18f;

	public enum NodeState { Owned, Available, Locked }

	/// <summary>One box. `Requires` gives the inbound edges (a node's parent in a branch DAG). `Progress` 0–1 draws a
	/// fill bar (research in progress); 0 draws none.</summary>
	public readonly record struct GraphNode(string Id, string Label, NodeState State, IReadOnlyList<string> Requires, float Progress = 0f);

	[Signal] public delegate void NodeActivatedEventHandler(string id);

	private readonly List<(Rect2 Rect, string Id, string Label, NodeState State, float Progress)> _boxes = [];
	private readonly List<(Vector2 From, Vector2 To)> _edges = [];
	private readonly HashSet<string> _highlight = []; // ids to draw with a wider, brighter outline

	public void SetGraph(IReadOnlyList<GraphNode> nodes)
	{
		_boxes.Clear();
		_edges.Clear();

		var byId = new Dictionary<string, GraphNode>();
		foreach (GraphNode n in nodes) byId[n.Id] = n;

		// Column = longest prerequisite chain (cycle-safe memo).
		var depth = new Dictionary<string, int>();
		foreach (GraphNode n in nodes) Depth(n.Id, byId, depth, new HashSet<string>());

		var rowInColumn = new Dictionary<int, int>();
		var pos = new Dictionary<string, Vector2>();
		int maxCol = 0; int maxRow = 0;
		foreach (GraphNode n in nodes)
		{
			int col = depth[n.Id];
			int row = rowInColumn.TryGetValue(col, out int r) ? r : 0;
			rowInColumn[col] = row + 1;
			var p = new Vector2(col * (NodeW + HGap), row * (NodeH + VGap));
			pos[n.Id] = p;
			maxCol = Mathf.Max(maxCol, col);
			maxRow = Mathf.Max(maxRow, row + 1);
			_boxes.Add((new Rect2(p, new Vector2(NodeW, NodeH)), n.Id, n.Label, n.State, n.Progress));
		}

		// Edges: from the right edge of a node's parent up to the left edge of the node.
		foreach (GraphNode n in nodes)
		{
			if (!pos.TryGetValue(n.Id, out Vector2 to)) continue;
			var toPt = to + new Vector2(0f, NodeH / 2f);
			foreach (string parent in n.Requires)
			{
				if (!pos.TryGetValue(parent, out Vector2 from)) continue;
				_edges.Add((from + new Vector2(NodeW, NodeH / 2f), toPt));
			}
		}

		CustomMinimumSize = new Vector2(nodes.Count == 0 ? 0f : (maxCol + 1) * (NodeW + HGap) - HGap, maxRow * (NodeH + VGap));
		QueueRedraw();
	}

	/// <summary>Highlight a set of nodes by id: those boxes get a wider, brighter border.</summary>
	public void Highlight(IReadOnlyCollection<string> ids)
	{
		_highlight.Clear();
		if (ids is not null) foreach (string id in ids) _highlight.Add(id);
		QueueRedraw();
	}

	private static int Depth(string id, Dictionary<string, GraphNode> byId, Dictionary<string, int> memo, HashSet<string> stack)
	{
		if (memo.TryGetValue(id, out int cached)) return cached;
		if (!byId.TryGetValue(id, out GraphNode n) || n.Requires.Count == 0 || !stack.Add(id)) { memo[id] = 0; return 0; }
		int best = 0;
		foreach (string parent in n.Requires) if (byId.ContainsKey(parent)) best = Mathf.Max(best, Depth(parent, byId, memo, stack) + 1);
		stack.Remove(id);
		memo[id] = best;
		return best;
	}

	public override void _GuiInput(InputEvent @event)
	{
		if (@event is not InputEventMouseButton mb || !mb.Pressed || mb.ButtonIndex != MouseButton.Left) return;
		foreach (var (rect, id, _, _, _) in _boxes)
		{
			if (rect.HasPoint(mb.Position)) { EmitSignal(SignalName.NodeActivated, id); AcceptEvent(); return; }
		}
	}

	public override void _Draw()
	{
		Color edgeCol = new(0.5f, 0.6f, 0.75f, 0.6f);
		foreach (var (from, to) in _edges)
		{
			var mid = new Vector2((from.X + to.X) / 2f, from.Y);
			var bend = new Vector2(mid.X, to.Y);
			DrawLine(from, mid, edgeCol, 2f);
			DrawLine(mid, bend, edgeCol, 2f);
			DrawLine(bend, to, edgeCol, 2f);
		}

		Font font = GetThemeDefaultFont();
		int fontSize = UiTheme.Scaled(13);
		foreach (var (rect, id, label, state, progress) in _boxes)
		{
			Color border = state switch { NodeState.Owned => new Color(0.3f, 0.85f, 0.45f), NodeState.Available => UiTheme.Gold, _ => new Color(0.45f, 0.48f, 0.54f) };
			bool locked = state == NodeState.Locked;
			bool hl = _highlight.Contains(id);
			if (hl) border = border.Lerp(Colors.White, 0.55f); // subtle bright lift on the highlighted chain
			var fill = new StyleBoxFlat { BgColor = new Color(0.10f, 0.13f, 0.18f, locked && !hl ? 0.6f : 0.94f), BorderColor = border };
			fill.SetCornerRadiusAll(6);
			fill.SetBorderWidthAll(hl ? 4 : 2);
			DrawStyleBox(fill, rect);
			var textCol = locked ? new Color(0.7f, 0.72f, 0.76f) : Colors.White;
			string[] lines = label.Split('\n');
			float lineH = font.GetHeight(fontSize);
			float blockH = lineH * lines.Length;
			float ty = rect.Position.Y + (rect.Size.Y - blockH) / 2f + font.GetAscent(fontSize);
			foreach (string line in lines)
			{
				DrawString(font, new Vector2(rect.Position.X + 6f, ty), line, HorizontalAlignment.Center, rect.Size.X - 12f, fontSize, textCol);
				ty += lineH;
			}

			if (progress > 0f) // research-in-progress fill along the box's bottom edge
			{
				float p = Mathf.Clamp(progress, 0f, 1f);
				var bar = new Rect2(rect.Position.X + 5f, rect.Position.Y + rect.Size.Y - 4f - 3f, rect.Size.X - 10f, 4f);
				DrawRect(bar, new Color(0.22f, 0.25f, 0.3f, 0.9f));
				DrawRect(new Rect2(bar.Position, new Vector2(bar.Size.X * p, 4f)), UiTheme.Gold);
			}
		}
	}
}
