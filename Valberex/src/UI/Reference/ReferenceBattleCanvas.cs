/*
 * Paints a Godot Control entirely through draw calls in _Draw, as either a small beveled button
 * frame or a full battle board. Kind picks the path. "Action" or "Rune" goes to BeveledControl,
 * which scales with Size and reads Accent and Lit. Any other value paints the board at fixed
 * coordinates laid out for a 400 by 900 area, whatever Size is. The board is built in layers, and
 * later calls paint over earlier ones. Chamfer, Diamond, DrawEllipse and Rule supply the shared
 * primitive shapes.
 */
using Godot;

using Valberex.Domain;

namespace Valberex.UI.Reference;

public partial class ReferenceBattleCanvas : Control
{
	/// <summary>
	/// Shared tints: the enemy one marks the top seat row and upper side light, the player one the
	/// lower seats, lower side light and the action button's bottom diamond.
	/// </summary>
	public static readonly Color EnemyLight = new("bb7be2");
	public static readonly Color PlayerLight = new("6cd5dc");

	private readonly Color _gold = new("ad8750");
	private readonly Color _dimGold = new("655035");
	private readonly Color _brightGold = new("dfbd7d");

	/// <summary>
	/// Only the exact strings "Action" and "Rune" select the button frame; the default and any
	/// other string draw the board.
	/// </summary>
	public string Kind { get; set; } = "Board";
	/// <summary>
	/// Accent and Lit are read only when Kind is "Rune".
	/// </summary>
	public Color Accent { get; set; } = new("a58b59");
	public bool Lit { get; set; }

	public override void _Ready()
	{
		// Ignoring the mouse lets clicks pass through to controls underneath.
		MouseFilter = MouseFilterEnum.Ignore;
	}

	/// <summary>
	/// Any Element not listed falls to the last arm's colour.
	/// </summary>
	public static Color ElementColor(Element element) => element switch
	{
		Element.Earth => new("92ad78"),
		Element.Water => new("80bbd4"),
		Element.Fire => new("df9871"),
		Element.Air => new("b9d6cb"),
		_ => new("bda0dc")
	};

	public override void _Draw()
	{
		if (Kind is "Action" or "Rune")
		{
			BeveledControl(Kind == "Rune");
			return;
		}

		// Order is the layering: the background goes first and the outer frame and carved corners
		// last, so they sit on top.
		Timber();
		Compass(new Vector2(200f, 291f), new Vector2(149f, 31f), .66f);
		Compass(new Vector2(200f, 650f), new Vector2(157f, 166f), .18f);
		SideLight(EnemyLight, 91f, 277f, .7f);
		SideLight(PlayerLight, 319f, 782f, 2.1f);
		// Three enemy seats, 100 wide and 123 apart, start at x 27, 150 and 273.
		for (var i = 0; i < 3; i++)
		{
			Seat(new Rect2(27f + i * 123f, 100f, 100f, 164f), EnemyLight, false);
		}

		Seat(new Rect2(26f, 334f, 100f, 171f), PlayerLight, false);
		// The middle player seat is larger and flagged main, so it gets a wider, brighter frame.
		Seat(new Rect2(139f, 313f, 122f, 198f), PlayerLight, true);
		Seat(new Rect2(274f, 334f, 100f, 171f), PlayerLight, false);
		Rule(81f, 44f, .56f);
		Crest(new Vector2(200f, 88f), EnemyLight, 6f);
		// A wide dark stroke is laid under a one-pixel gold stroke offset by one pixel, giving the
		// panel a shadowed edge.
		Chamfer(new Rect2(71f, 542f, 258f, 245f), 12f, new Color("090706", .8f), 7f);
		Chamfer(new Rect2(72f, 543f, 256f, 243f), 12f, new Color(_gold, .67f), 1f);
		foreach (var corner in new[] { new Vector2(72f, 543f), new Vector2(328f, 543f), new Vector2(72f, 786f), new Vector2(328f, 786f) })
		{
			// Corners left of x 200 extend right and those above y 665 extend down, so every arm
			// points into the panel between y 543 and 786.
			var xDir = corner.X < 200f ? 1 : -1;
			var yDir = corner.Y < 665f ? 1 : -1;
			DrawLine(corner, corner + new Vector2(15f * xDir, 0f), new Color(_brightGold, .65f), 2f);
			DrawLine(corner, corner + new Vector2(0f, 15f * yDir), new Color(_gold, .8f), 2f);
			Diamond(corner, 3f, _gold);
		}

		Rule(790f, 30f, .75f);
		foreach (var x in new[] { 24f, 376f })
		{
			DrawLine(new Vector2(x, 802f), new Vector2(x, 881f), new Color(_gold, .52f), 2f);
			Diamond(new Vector2(x, 842f), 3f, new Color(PlayerLight, .7f));
		}

		// Three strokes of the same outline with shrinking widths (12, 7, 2.5) stack into one
		// layered border.
		Chamfer(new Rect2(9f, 9f, 382f, 882f), 15f, new Color("090706"), 12f);
		Chamfer(new Rect2(9f, 9f, 382f, 882f), 15f, new Color("795530"), 7f);
		Chamfer(new Rect2(9f, 9f, 382f, 882f), 15f, _brightGold, 2.5f);
		Chamfer(new Rect2(17f, 18f, 366f, 864f), 11f, new Color("38271b"), 3f);
		Chamfer(new Rect2(19f, 20f, 362f, 860f), 10f, new Color("b69055", .64f), 1f);
		// The sign pair mirrors the corner art into each of the four corners.
		CarvedCorner(new Vector2(19f, 20f), 1f, 1f);
		CarvedCorner(new Vector2(381f, 20f), -1f, 1f);
		CarvedCorner(new Vector2(19f, 880f), 1f, -1f);
		CarvedCorner(new Vector2(381f, 880f), -1f, -1f);
	}

	private void Timber()
	{
		DrawRect(new Rect2(0f, 0f, 400f, 900f), new Color("130f0d", .98f));
		// Fifty 18-pixel bands from y 12; the sine makes darkening vary between .31 and .51 so
		// neighbouring bands differ slightly.
		for (var r = 0; r < 50; r++)
		{
			var variation = .41f + .1f * Mathf.Sin(r * .31f);
			DrawRect(new Rect2(13f, 12f + r * 18f, 374f, 18f), new Color("4b3321").Darkened(variation));
		}

		for (var l = 0; l < 294; l++)
		{
			var points = new Vector2[25];
			for (var i = 0; i < points.Length; i++)
			{
				var x = 15f + i * 370f / 24f;
				points[i] = new Vector2(x, 15f + l * 3f + Mathf.Sin(x * .031f + l * .41f) * (1.2f + l % 4 * .35f));
			}

			DrawPolyline(points, l % 4 == 0 ? new Color("ba8851", .09f) : new Color("080706", .14f), .7f, true);
		}

		foreach (var joint in new[] { 77f, 205f, 314f })
		{
			// Each joint slants 2 pixels over its height, with a faint light line one pixel to the
			// right of the dark one.
			DrawLine(new Vector2(joint, 21f), new Vector2(joint + 2f, 879f), new Color("080604", .38f));
			DrawLine(new Vector2(joint + 1f, 21f), new Vector2(joint + 3f, 879f), new Color("d29a55", .08f));
		}

		foreach (var center in new[] { new Vector2(48f, 293f), new Vector2(355f, 617f), new Vector2(101f, 808f) })
		{
			for (var ring = 1; ring <= 7; ring++)
			{
				// Seven nested ellipses, each ring*2 by ring*5, draw a tall knot.
				DrawEllipse(center, new Vector2(ring * 2f, ring * 5f), new Color("b78249", .055f), .7f);
			}
		}

		DrawRect(new Rect2(22f, 18f, 356f, 62f), new Color("080606", .37f));
		// Thirteen unfilled rectangles inset 14 to 38 overlap near the edges, so the faint colour
		// builds up into a darker border.
		for (var v = 14; v < 40; v += 2)
		{
			DrawRect(new Rect2(v, v, 400f - v * 2f, 900f - v * 2f), new Color("080604", .035f), false, 2f);
		}
	}

	private void Seat(Rect2 card, Color light, bool main)
	{
		// The frame grows 6 pixels for the main seat and 4 otherwise; the light outline sits 2
		// pixels further out.
		var frame = card.Grow(main ? 6f : 4f);
		Chamfer(frame, 7f, new Color("080605", .85f), 7f);
		Chamfer(frame, 7f, main ? _brightGold : _gold, main ? 3f : 2f);
		Chamfer(frame.Grow(2f), 8f, new Color(light, main ? .49f : .3f), 1f);
		foreach (var rail in new[] { frame.Position.X, frame.End.X })
		{
			// A diamond on each side rail at mid-height, with gold ticks from 5 to 12 pixels above
			// and below.
			var center = new Vector2(rail, frame.GetCenter().Y);
			Diamond(center, main ? 3f : 2f, new Color(light, .75f));
			DrawLine(center + new Vector2(0f, -12f), center + new Vector2(0f, -5f), new Color(_gold, .7f));
			DrawLine(center + new Vector2(0f, 5f), center + new Vector2(0f, 12f), new Color(_gold, .7f));
		}
	}

	private void SideLight(Color light, float top, float bottom, float phase)
	{
		foreach (var x in new[] { 25f, 375f })
		{
			// Dividing by 56 puts the first and last of the 57 points exactly at top and bottom;
			// phase shifts the wave so the two calls differ.
			var points = new Vector2[57];
			for (var i = 0; i < points.Length; i++)
			{
				points[i] = new Vector2(x + Mathf.Sin(i * .39f + phase) * 5f + Mathf.Sin(i * .83f) * 2f,
					Mathf.Lerp(top, bottom, i / 56f));
			}

			// Wide faint, medium and thin strong strokes stack into a glow.
			DrawPolyline(points, new Color(light, .035f), 13f, true);
			DrawPolyline(points, new Color(light, .075f), 6f, true);
			DrawPolyline(points, new Color(light, .42f), 1f, true);
			// Beads sit at points 5, 16, 27, 38 and 49.
			for (var i = 5; i < 53; i += 11)
			{
				Diamond(points[i], 1.7f, new Color(light, .6f));
			}
		}

		for (var i = 0; i < 6; i++)
		{
			// Six lines fade outward past each end, with opacity going from .108 down to .018.
			var opacity = .018f * (6 - i);
			DrawLine(new Vector2(32f, top - i), new Vector2(368f, top - i), new Color(light, opacity));
			DrawLine(new Vector2(32f, bottom + i), new Vector2(368f, bottom + i), new Color(light, opacity));
		}
	}

	private void Compass(Vector2 center, Vector2 radius, float opacity)
	{
		DrawEllipse(center, radius, new Color(_gold, opacity), 1f);
		DrawEllipse(center, radius * .86f, new Color(_brightGold, opacity * .62f), 1f);
		DrawEllipse(center, radius * .53f, new Color(_gold, opacity * .72f), 1f);
		for (var i = 0; i < 12; i++)
		{
			var angle = i * Mathf.Tau / 12f;
			// Multiplying by a Vector2 radius scales each axis separately, so the twelve spokes
			// follow the ellipse.
			var end = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
			DrawLine(center + end * .15f, center + end * .85f, new Color(_gold, opacity * .48f));
			// Spokes 0, 3, 6 and 9 get larger tip diamonds.
			Diamond(center + end * .97f, i % 3 == 0 ? 2.5f : 1.5f, new Color(_brightGold, opacity));
		}

		Diamond(center, 6f, new Color(_gold, opacity));
		DrawArc(center, 11f, 0f, Mathf.Tau, 40, new Color(_brightGold, opacity), 1f, true);
	}

	private void Crest(Vector2 center, Color light, float radius)
	{
		// The bar spans three radii each side, under dark, gold and tinted diamonds stacked from
		// largest to smallest.
		DrawLine(center - new Vector2(radius * 3f, 0f), center + new Vector2(radius * 3f, 0f), new Color(_gold, .6f));
		Diamond(center, radius + 2f, new Color("211810"));
		Diamond(center, radius, _gold);
		Diamond(center, radius * .53f, light);
	}

	private void CarvedCorner(Vector2 origin, float sx, float sy)
	{
		// Point maps local coordinates through the sign pair, so one set of numbers serves all
		// four corners.
		Vector2 Point(float x, float y) => origin + new Vector2(x * sx, y * sy);

		for (var band = 0; band < 3; band++)
		{
			// Each band is inset 4 more: band 0 runs (0,41) to (41,0), band 1 (0,37) through
			// (4,16) and (16,4) to (37,0).
			var inset = band * 4f;
			var curve = new[]
			{
				Point(0f, 41f - inset),
				Point(inset, 16f),
				Point(16f, inset),
				Point(41f - inset, 0f)
			};
			// A 5-pixel dark underlay, then gold on top; only the outer band is bright and 2
			// pixels wide.
			DrawPolyline(curve, new Color("130d09", .9f), 5f, true);
			DrawPolyline(curve, band == 0 ? _brightGold : _gold, band == 0 ? 2f : 1f, true);
		}

		DrawLine(Point(5f, 5f), Point(20f, 20f), new Color(_brightGold, .8f), 2f);
		Diamond(Point(20f, 20f), 3f, _brightGold);

		foreach (var horizontal in new[] { true, false })
		{
			var curve = new Vector2[25];
			for (var i = 0; i < curve.Length; i++)
			{
				var angle = i * Mathf.Tau / 24f;
				// Radius shrinks from 8 to 2.72 over one full turn, making a spiral centred at
				// (30,7); the second pass swaps x and y to mirror it to (7,30).
				var radius = 8f - i * .22f;
				var x = 30f + Mathf.Cos(angle) * radius;
				var y = 7f + Mathf.Sin(angle) * radius;
				curve[i] = horizontal ? Point(x, y) : Point(y, x);
			}

			DrawPolyline(curve, new Color(_brightGold, .74f), 1f, true);
		}
	}

	private void BeveledControl(bool rune)
	{
		var width = Size.X;
		var height = Size.Y;
		// Runes use a smaller corner cut (6 against 9) and a frame in Accent that is stronger when
		// Lit.
		var cut = rune ? 6f : 9f;
		var frame = rune ? new Color(Accent, Lit ? .95f : .52f) : new Color(_gold, .8f);
		var highlight = new Color("e3d0a2", rune ? .24f : .65f);
		Chamfer(new Rect2(1f, 1f, width - 2f, height - 2f), cut, new Color("080605", .9f), 4f);
		Chamfer(new Rect2(1f, 1f, width - 2f, height - 2f), cut, frame, rune ? 1.4f : 2f);
		// Light lines along the top and left and a dark one along the bottom give the bevel.
		DrawLine(new Vector2(cut + 2f, 3f), new Vector2(width - cut - 2f, 3f), highlight, 1f, true);
		DrawLine(new Vector2(3f, cut + 2f), new Vector2(3f, height - cut - 2f), highlight, 1f, true);
		DrawLine(new Vector2(cut + 2f, height - 3f), new Vector2(width - cut - 2f, height - 3f),
			new Color("060403", .8f), 2f);

		if (rune)
		{
			// Rivets sit 6 pixels in from each corner.
			foreach (var rivet in new[]
			{
				new Vector2(6f, 6f), new Vector2(width - 6f, 6f), new Vector2(6f, height - 6f), new Vector2(width - 6f, height - 6f)
			})
			{
				DrawCircle(rivet, 1f, new Color(_brightGold, .36f));
			}

			if (Lit)
			{
				Chamfer(new Rect2(4f, 4f, width - 8f, height - 8f), 4f, new Color(Accent, .6f), 1f);
			}

			return;
		}

		// Action buttons get a rail diamond with ticks 9 pixels in from each side at mid-height.
		foreach (var x in new[] { 9f, width - 9f })
		{
			Diamond(new Vector2(x, height / 2f), 3f, frame);
			DrawLine(new Vector2(x, height / 2f - 11f), new Vector2(x, height / 2f - 5f), frame);
			DrawLine(new Vector2(x, height / 2f + 5f), new Vector2(x, height / 2f + 11f), frame);
		}

		Diamond(new Vector2(width / 2f, 3f), 2f, highlight);
		Diamond(new Vector2(width / 2f, height - 3f), 2f, new Color(PlayerLight, .6f));
	}

	private void Chamfer(Rect2 rect, float cut, Color color, float width)
	{
		var p = rect.Position;
		var e = rect.End;
		// Nine points, with the first repeated at the end, close the octagon; cut is how far each
		// corner is clipped.
		DrawPolyline(new[]
		{
			p + new Vector2(cut, 0f), new Vector2(e.X - cut, p.Y), new Vector2(e.X, p.Y + cut), new Vector2(e.X, e.Y - cut),
			new Vector2(e.X - cut, e.Y), new Vector2(p.X + cut, e.Y), new Vector2(p.X, e.Y - cut), p + new Vector2(0f, cut),
			p + new Vector2(cut, 0f)
		}, color, width, true);
	}

	private void DrawEllipse(Vector2 center, Vector2 radius, Color color, float width)
	{
		// Sixty-five points over 64 steps make the last point equal the first, closing the loop.
		var points = new Vector2[65];
		for (var i = 0; i < points.Length; i++)
		{
			points[i] = center + new Vector2(Mathf.Cos(i * Mathf.Tau / 64f) * radius.X, Mathf.Sin(i * Mathf.Tau / 64f) * radius.Y);
		}

		DrawPolyline(points, color, width, true);
	}

	private void Rule(float y, float inset, float opacity)
	{
		// The line breaks between x 190 and 210 for the centre diamond, with inset mirrored on
		// both sides of the 400-wide board.
		DrawLine(new Vector2(inset, y), new Vector2(190f, y), new Color(_dimGold, opacity));
		DrawLine(new Vector2(210f, y), new Vector2(400f - inset, y), new Color(_dimGold, opacity));
		Diamond(new Vector2(200f, y), 3f, new Color(_gold, opacity));
	}

	private void Diamond(Vector2 center, float radius, Color color)
	{
		// A filled rhombus with its vertices radius away from center above, right, below and left.
		DrawColoredPolygon(new[]
		{
			center + new Vector2(0f, -radius), center + new Vector2(radius, 0f), center + new Vector2(0f, radius), center + new Vector2(-radius, 0f)
		}, color);
	}
}
