/*
 * A faint electric wire hangs below a dispenser and snares the first opponent that touches it. The
 * constructor measures the wire against the tile map and builds one sprite per tile.
 * UpdateInternal runs an IDLE state that flickers the wire and tests segment collisions, and a
 * SHOCK state that drags and shakes the victim. A shock ends in Detonate, which calls Die. Die
 * frees the particle spawner and releases the victim through ReleaseEnemy.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	[THFactory(typeof(THTripWire))]
	internal class THTripWire : THNPC
	{
		/// <summary>
		/// Frames over which a snared victim is pulled sideways onto the wire's X.
		/// </summary>
		const float STICK_TO_LURE_FRAMES = 8.0f;
		const float SHOCK_FRAMES = 180.0f;
		/// <summary>
		/// Period of the one-update flash that shows the otherwise faint wire.
		/// </summary>
		const float FLICKER_FRAMES = 300.0f;

		enum THTripWireState
		{
			IDLE,
			SHOCK,
			COOLDOWN,
		}

		/// <summary>
		/// The held victim, null while idle. SHOCK assumes it is set.
		/// </summary>
		THCharacter mSnaredEnemy;

		THSprite[] mWireSegs;

		THTripWireState mState;
		RectangleF mVisualBounds;

		float mStickToLureFrames;
		Vector2 mSnareStartPos;

		float mShockFrames;
		float mFlickerFrames;

		THParticleSpawner mParticleSpawner;

		static Color HIDDEN_COLOR = new Color(255, 255, 255, 32);
		static Color VISIBLE_COLOR = new Color(255, 255, 255, 64);
		static Color SHOCK_COLOR = new Color(255, 255, 255, 255);

		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("THTripWire", Create);
		}

		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			return new THTripWire(content, npcData, position, flipH);
		}

		public THTripWire(ContentManager content, THNPCData npcData, Vector2 position, bool flipH)
			: base(content, npcData, position, null)
		{
			mPosition = position;

			mSprite.PlayAnimation("DispenserIdle", true);
			mSprite.SetPosition(position);

			int segCount = 0;
			// x is a row index and y a column index, in the order the tile-map calls below take
			// them. The scan starts one row above the dispenser and walks down the column while
			// cells are passable or LINE_FILLED. For example, at position (32, 80) it checks
			// column 2 from row 4; if rows 4 to 7 pass and row 8 is solid, segCount is 4 and the
			// segments sit at Y 64, 80, 96 and 112.
			int x = (int)(position.Y / 16.0f) - 1;
			int y = (int)(position.X / 16.0f);
			Vector2 wirePos = position;
			wirePos.Y = wirePos.Y - 16.0f;
			THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
			bool done = false;

			do
			{
				bool passable = tileMapGroup.GetPassableOrPlatform(y, x);
				THTileCollisionShape shape = tileMapGroup.GetCollisionShape(y, x);

				if (passable || shape == THTileCollisionShape.LINE_FILLED)
				{
					x++;
					segCount++;
				}
				else
				{
					done = true;
				}
			}
			while (!done);

			mWireSegs = new THSprite[segCount];

			// The union of the dispenser and every segment is computed once here and returned by
			// GetVisualBounds, since the segments are never moved.
			mVisualBounds = base.GetVisualBounds();

			for (int i = 0; i < segCount; ++i)
			{
				THSprite wireSeg = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
				wireSeg.PlayAnimation("WireIdle", true);
				wireSeg.SetPosition(wirePos);
				mVisualBounds = RectangleF.Union(mVisualBounds, wireSeg.GetVisualBounds());
				wirePos.Y = wirePos.Y + 16.0f;
				mWireSegs[i] = wireSeg;
			}

			THParticleManager pm = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
			mParticleSpawner = pm.AllocateSpawner(DalviLin.GetGameplay().GetContent(), pm.GetSpawnerData("TripWireSparks"), DalviLin.mGame.GetSpriteEffect());

			EnterIdle();

			// A random start staggers the first flash between wires.
			mFlickerFrames = mRandom.NextFloat() * FLICKER_FRAMES;
		}

		public override void OnRoomEnter(THRoom room)
		{
			base.OnRoomEnter(room);
		}

		public override void OnRoomDeactivate()
		{
			base.OnRoomDeactivate();

			DalviLin.GetGameplay().GetEffectsManager().GetParticleManager().RemoveSpawner(mParticleSpawner);
		}

		public override void Die()
		{
			DalviLin.GetGameplay().GetEffectsManager().GetParticleManager().RemoveSpawner(mParticleSpawner);

			// This is read before ReleaseEnemy clears mSnaredEnemy, so the flag still reflects the
			// victim.
			bool attributeDamage = true;

			if (mSnaredEnemy is THHero)
			{
				attributeDamage = false;
			}

			ReleaseEnemy();

			base.Die(attributeDamage);
		}

		/// <summary>
		/// Undoes EnterShock: it clears the shake offset, takes a hero out of paralysis or unpauses
		/// any other character, and forgets the victim. It does nothing if no one is held.
		/// </summary>
		void ReleaseEnemy()
		{
			if (mSnaredEnemy != null)
			{
				mSnaredEnemy.GetSprite().SetVisualOffset(Vector2.Zero);

				THHero hero = mSnaredEnemy as THHero;

				if (hero != null)
				{
					hero.ExitParalysis();
				}
				else
				{
					mSnaredEnemy.SetPaused(false);
				}

				mSnaredEnemy = null;
			}
		}

		public override RectangleF GetVisualBounds()
		{
			return mVisualBounds;
		}

		protected override void ApplyInstantHack(THHackEffect hack)
		{
			base.ApplyInstantHack(hack);

			THHackEffectType type = hack.mData.mType;

			switch (type)
			{
				case THHackEffectType.RELEASE:
					Detonate();
					break;
			}
		}
		
		protected override void ApplyStatusHack(THHackEffect hack)
		{
			base.ApplyStatusHack(hack);

			THHackEffectType type = hack.mData.mType;

			switch (type)
			{
				case THHackEffectType.ALLEGIANCE:
					// Only a held hero is let go and the wire re-armed; a non-hero victim stays
					// snared.
					mLastAttacker = null;
					if (mSnaredEnemy is THHero)
					{
						ReleaseEnemy();
						EnterIdle();
					}
					break;
			}
		}

		void EnterIdle()
		{
			mParticleSpawner.SetEmissionScale(0.0f);

			for (int i = 0; i < mWireSegs.Length; ++i)
			{
				THSprite wireSeg = mWireSegs[i];
				wireSeg.PlayAnimation("WireIdle", true);
				wireSeg.SetTint(HIDDEN_COLOR);
			}

			mState = THTripWireState.IDLE;
		}

		void Detonate()
		{
			Die();
		}

		/// <summary>
		/// If a hero refuses paralysis, the victim is dropped and the wire stays IDLE, so a later
		/// update can try again. Otherwise the wire switches to its shock look, resets both timers
		/// and starts sparks over the victim's hurt bounds.
		/// </summary>
		void EnterShock()
		{
			bool enteredParalysis = true;

			THHero hero = mSnaredEnemy as THHero;

			if (hero != null)
			{
				if (!hero.EnterParalysis())
				{
					enteredParalysis = false;
				}
			}
			else
			{
				mSnaredEnemy.SetPaused(true);
			}

			if (enteredParalysis)
			{
				for (int i = 0; i < mWireSegs.Length; ++i)
				{
					THSprite wireSeg = mWireSegs[i];
					wireSeg.PlayAnimation("WireZap", true);
					wireSeg.SetTint(SHOCK_COLOR);
				}

				mStickToLureFrames = 0.0f;
				mShockFrames = 0.0f;

				PlayAdditionalSound("ElectricBurst", mPosition, 1.5f);

				mState = THTripWireState.SHOCK;

				mSnareStartPos = mSnaredEnemy.GetPosition();

				mParticleSpawner.SetEmissionScale(1.0f);
				mParticleSpawner.SetPosition(mSnaredEnemy.GetPosition());
				mParticleSpawner.SetBounds(mSnaredEnemy.GetLocalHurtBounds().CreateBoundingRect());
			}
			else
			{
				mSnaredEnemy = null;
			}
		}

		void SetWireColor(Color color)
		{
			for (int i = 0; i < mWireSegs.Length; ++i)
			{
				mWireSegs[i].SetTint(color);
			}
		}

		protected override void UpdateInternal(float elapsedFrames)
		{
			THInput input = DalviLin.mGame.mInput;

			if (mIsAlive && !mPaused && mDamageStunFrames == 0.0f)
			{
				switch (mState)
				{
					case THTripWireState.IDLE:
						{
							mFlickerFrames += elapsedFrames;

							// The visible tint lasts only for the update in which the counter
							// reaches FLICKER_FRAMES. Every other idle update restores the hidden
							// tint.
							if (mFlickerFrames >= FLICKER_FRAMES)
							{
								SetWireColor(VISIBLE_COLOR);
								mFlickerFrames -= FLICKER_FRAMES;
							}
							else
							{
								SetWireColor(HIDDEN_COLOR);
							}

							if (mSnaredEnemy == null)
							{
								GetPossibleOpponents(mOpponentsScratch);

								// The mSnaredEnemy test here and the inner break together stop
								// both loops at the first overlap between a segment and an
								// opponent.
								for (int i = 0; i < mWireSegs.Length && mSnaredEnemy == null; ++i)
								{
									THSprite wireSeg = mWireSegs[i];

									for (int j = 0; j < mOpponentsScratch.Count; ++j)
									{
										THCharacter character = mOpponentsScratch[j];

										if (wireSeg.GetWorldCollisionBounds().Intersects(character.GetWorldHurtBounds()))
										{
											mSnaredEnemy = character;
											break;
										}
									}
								}

								if (mSnaredEnemy != null)
								{
									EnterShock();
								}
							}
						}
						break;

					case THTripWireState.SHOCK:
						{
							if (mSnaredEnemy.IsDyingOrDead())
							{
								Detonate();
							}
							else
							{
								mStickToLureFrames += elapsedFrames;

								if (mStickToLureFrames >= STICK_TO_LURE_FRAMES)
								{
									mStickToLureFrames = STICK_TO_LURE_FRAMES;
								}

								// For example, with a start X of 100 and a wire X of 116, after 4
								// frames lerp is 0.5 and the victim sits at X 108. From frame 8 on
								// it stays at 116, while its Y never changes.
								float lerp = mStickToLureFrames / STICK_TO_LURE_FRAMES;

								Vector2 pos = mSnareStartPos;
								pos.X = MathHelper.Lerp(mSnareStartPos.X, mPosition.X, lerp);

								mParticleSpawner.SetPosition(pos);
								mParticleSpawner.SetBounds(mSnaredEnemy.GetLocalHurtBounds().CreateBoundingRect());

								THFastRandom random = DalviLin.mGame.GetDateTimeRandom();
								// Each update the victim's sprite gets a new random offset of up
								// to one unit per axis, which shakes it without changing its real
								// position.
								Vector2 spriteOffset = new Vector2(MathHelper.Lerp(-1.0f, 1.0f, random.NextFloat()), MathHelper.Lerp(-1.0f, 1.0f, random.NextFloat()));

								mSnaredEnemy.GetSprite().SetVisualOffset(spriteOffset);
								mSnaredEnemy.SetPosition(pos);

								mShockFrames += elapsedFrames;

								if (mShockFrames >= SHOCK_FRAMES)
								{
									Detonate();
								}
							}
						}
						break;
				}
			}

			// Segments keep animating even while the wire is dead, paused or stunned.
			for (int i = 0; i < mWireSegs.Length; ++i)
			{
				var wireSeg = mWireSegs[i];
				wireSeg.Update(elapsedFrames);
			}

			base.UpdateInternal(elapsedFrames);
		}

		public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			Effect spriteEffect = DalviLin.mGame.GetSpriteEffect();

			spriteEffect.CurrentTechnique = spriteEffect.Techniques["DefaultTechnique"];

			// Wire segments are drawn in their own additive batch using the game's sprite effect,
			// and that batch ends before the base NPC draw.
			spriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.Additive, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, spriteEffect);

			foreach (EffectPass pass in spriteEffect.CurrentTechnique.Passes)
			{
				for (int i = 0; i < mWireSegs.Length; ++i)
				{
					var wireSeg = mWireSegs[i];
					wireSeg.Draw(spriteBatch);
				}
			
				pass.Apply();
			}

			spriteBatch.End();

			base.Draw(spriteBatch, camera, effect);
		}
	}
}
