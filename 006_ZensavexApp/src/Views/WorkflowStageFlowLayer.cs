using System;
using System.Collections.Generic;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace Zensavex.App.Views;

/// <summary>the connectors and the retry loops a workflow's stages feed into one another.<para>
/// these sit behind the rows rather than in a port column of their own: a forward connector
/// rises from its outcome along the inset where its destination stage begins.
/// </para><para>
/// a retry loop is drawn off to the right instead, a dashed bracket running from an arrowhead
/// at the backward outcome out to its lane, down, and back in to the stage the loop returns
/// the run to, with its label set sideways beside it.
/// </para></summary>
public sealed class WorkflowStageFlowLayer : Control
{
	/// <summary>where a connector runs down the inset its destination stage begins at.</summary>
	internal const double ConnectorX = 19.5;

	/// <summary>the width a retry loop's bracket sits off to the right of its two rows.</summary>
	internal const double LoopWidth = 24;

	/// <summary>the corner radius where a loop's bracket turns between its three edges.</summary>
	private const double CornerRadius = 9;

	/// <summary>the length an arrowhead spans along its edge.</summary>
	private const double ArrowLength = 6;

	/// <summary>half the width an arrowhead spans across its edge.</summary>
	private const double ArrowHalfHeight = 4.5;

	/// <summary>the point size a loop's label is set in.</summary>
	private const double LabelSize = 10;

	/// <summary>where each rising connector runs, and the two ends it stands between.</summary>
	internal IReadOnlyList<Connector> Connectors { get; private set; } = [];

	/// <summary>the retry loops to draw.</summary>
	internal IReadOnlyList<Loop> Loops { get; private set; } = [];

	/// <summary>show the connectors and <c>loops</c> in place of what is drawn. the layer is
	/// only invalidated — and so only repaints — when what would be drawn has changed.</summary>
	internal void Show(
		IReadOnlyList<Connector> connectors,
		IReadOnlyList<Loop> loops)
	{
		// connectors and loops are record structs, so this compares them by value; an equal pair
		// of lists keeps the current ones and skips the repaint.
		if (connectors.SequenceEqual(Connectors) && loops.SequenceEqual(Loops))
		{
			return;
		}

		Connectors = connectors;
		Loops = loops;
		InvalidateVisual();
	}

	public override void Render(DrawingContext context)
	{
		base.Render(context);

		// a missing edge brush skips only the connectors.
		IBrush? edge = Brush("WorkflowEdgeBrush");

		if (edge is not null)
		{
			Pen pen = new(edge, 1, null, PenLineCap.Flat, PenLineJoin.Miter, LabelSize);

			foreach (Connector connector in Connectors)
			{
				context.DrawLine(
					pen,
					new Point(connector.X, connector.Top),
					new Point(connector.X, connector.Bottom));
			}
		}

		// connectors are drawn whether or not loops follow; without loops nothing else needs a
		// brush.
		if (Loops.Count == 0)
		{
			return;
		}

		IBrush? back = Brush("WorkflowEdgeBackBrush");

		// with no back brush no loop, arrowhead or label is drawn, though the connectors above
		// already were.
		if (back is null)
		{
			return;
		}

		Pen loopPen = new(back, 1.5, new DashStyle([2, 2], 0), PenLineCap.Flat, PenLineJoin.Miter, LabelSize);
		// a missing title brush falls back to the loop's own colour, so labels still show.
		IBrush title = Brush("WorkflowLoopTitleBrush") ?? back;
		Typeface typeface = new(TextElement.GetFontFamily(this), FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);

		foreach (Loop loop in Loops)
		{
			// rows too close for a bracket to leave them both open aren't drawn
			if (loop.Bottom - loop.Top < 1)
			{
				continue;
			}

			// the two corners share the bracket's height, so the radius is capped at half of it;
			// rows 12 apart give 6, not 9, and the arcs meet without overlapping.
			double corner = Math.Min(CornerRadius, (loop.Bottom - loop.Top) / 2);

			// the bracket starts where the arrowhead's base stands
			double arrowX = loop.Edge + ArrowLength - 1;

			StreamGeometry border = new();

			using (StreamGeometryContext border_ = border.Open())
			{
				// the bracket is stroked only, never filled, and left open at both ends.
				border_.BeginFigure(new Point(arrowX, loop.Top), false);
				border_.LineTo(new Point(loop.Right - corner, loop.Top));
				border_.ArcTo(new Point(loop.Right, loop.Top + corner), new Size(corner, corner), 0, false, SweepDirection.Clockwise);
				border_.LineTo(new Point(loop.Right, loop.Bottom - corner));
				border_.ArcTo(new Point(loop.Right - corner, loop.Bottom), new Size(corner, corner), 0, false, SweepDirection.Clockwise);
				// the return end stops 2 past the edge and carries no arrowhead; only the leaving
				// end at the top is marked.
				border_.LineTo(new Point(loop.Edge + 2, loop.Bottom));
				border_.EndFigure(false);
			}

			context.DrawGeometry(null, loopPen, border);

			StreamGeometry arrow = new();

			using (StreamGeometryContext arrow_ = arrow.Open())
			{
				// the tip stands 1 left of the edge and the base at arrowX, so with an edge of 100
				// the head spans 99 to 105, 9 tall.
				arrow_.BeginFigure(new Point(loop.Edge - 1, loop.Top), true);
				arrow_.LineTo(new Point(arrowX, loop.Top - ArrowHalfHeight));
				arrow_.LineTo(new Point(arrowX, loop.Top + ArrowHalfHeight));
				arrow_.EndFigure(true);
			}

			context.DrawGeometry(back, null, arrow);

			FormattedText formatted = new(
				loop.Label, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
				typeface, LabelSize, title);

			// once turned a quarter, the label's height becomes its width across, so half of it
			// from the centre leaves its near side 4 right of the lane.
			Point centre = new(loop.Right + 4 + formatted.Height / 2, (loop.Top + loop.Bottom) / 2);

			// the text runs downwards
			Matrix transform =
				Matrix.CreateTranslation(-formatted.Width / 2, -formatted.Height / 2) *
				Matrix.CreateRotation(Math.PI / 2) *
				Matrix.CreateTranslation(centre.X, centre.Y);

			using (context.PushTransform(transform))
			{
				context.DrawText(formatted, new Point());
			}
		}
	}

	/// <summary>the brush a named layer resource holds, if it holds one.</summary>
	private IBrush? Brush(string key) =>
		this.TryFindResource(key, ActualThemeVariant, out object? value) ? value as IBrush : null;

	/// <summary>
	/// A forward outcome's connector: it rises the inset where its destination stage begins.
	/// </summary>
	internal readonly record struct Connector(double X, double Top, double Bottom);

	/// <summary>
	/// A retry loop's bracket: from its backward outcome's arrowhead out to its lane on the
	/// right, down, and back in to the target stage.
	/// </summary>
	internal readonly record struct Loop(double Edge, double Right, double Top, double Bottom, string Label);
}
