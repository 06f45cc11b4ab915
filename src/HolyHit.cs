/*
 * Plays a one-shot effect animation at the player's chest, with back frames drawn behind the
 * player and fore frames drawn in front by a companion entity. Both pick their frame from the
 * owner's elapsed time, and the owner removes both once the back sequence has run out.
 */
using System;
using System.Collections.Generic;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;

namespace NoelSkin;

public class HolyHit : Entity
{
	private const float Delay = 0.06f;

	private static readonly Vector2 Chest = new(0, -10f);

	private readonly Player player;
	private readonly List<MTexture> back;
	private readonly List<MTexture> fore;
	private readonly HolyHitFront front;
	private float time;

	public HolyHit(Player player)
	{
		this.player = player;
		back = GFX.Game.GetAtlasSubtextures("effects/Beltafen/Noel/holyHit");
		fore = GFX.Game.GetAtlasSubtextures("effects/Beltafen/Noel/holyHitFront");
		Depth = player.Depth + 1;
		Position = player.Position + Chest;
		front = new HolyHitFront(this) { Depth = player.Depth - 1 };
	}

	/// <summary>
	/// Frame index grows every 0.06 seconds, so 0.13 seconds gives frame 2, clamped to the last
	/// back frame.
	/// </summary>
	private int Frame => Math.Min((int)(time / Delay), back.Count - 1);

	public override void Added(Scene scene)
	{
		base.Added(scene);
		scene.Add(front);
	}

	public override void Update()
	{
		base.Update();
		time += Engine.DeltaTime;
		// While the player has no scene, the effect stays where it last was.
		if (player.Scene != null)
			Position = player.Position + Chest;
		// Lifetime depends only on the back frames, so ten frames last 0.6 seconds and any extra
		// fore frames are never shown.
		if (time >= back.Count * Delay)
		{
			front.RemoveSelf();
			RemoveSelf();
		}
	}

	public override void Render()
	{
		Draw(back);
	}

	private void Draw(List<MTexture> frames)
	{
		if (frames.Count > 0)
			frames[Math.Min(Frame, frames.Count - 1)].DrawCentered(Calc.Round(Position));
	}

	private class HolyHitFront : Entity
	{
		private readonly HolyHit owner;

		public HolyHitFront(HolyHit owner)
		{
			this.owner = owner;
		}

		public override void Render()
		{
			owner.Draw(owner.fore);
		}
	}
}
