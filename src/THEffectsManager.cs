/*
 * Loads explosion, death-shatter and surface-effect definitions from XML when constructed, then
 * owns the live projectiles and sprite explosions plus a particle manager. Live objects sit in
 * THEffectLayer buckets indexed by render layer and render type. Explosions and projectiles are
 * started through caches keyed by explosion name or weapon; each cache is built on first use and
 * dropped on room exit (ROOM duration) or primary-state shutdown (AREA duration). Update clears
 * mSafeToAdd while it walks the buckets, so anything spawned mid-update is queued in the to-add
 * buckets and merged in the same pass. Draw, DrawLighting and DrawDistortions then batch the live
 * buckets through SpriteBatch.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	/// <summary>
	/// Construct once with a ContentManager; the sprite sheet, texture and explosion tables it
	/// loads are shared by every cache it creates.
	/// </summary>
	internal class THEffectsManager
	{
		public THEffectsManager(ContentManager content)
		{
			// Surface settings are read first, but the THSurfaceEffect objects are built only
			// after the explosion tables are filled, and each receives this manager.
			THSurfaceEffectSettings surfaceEffectSettings = (THSurfaceEffectSettings)THXMLDataLoader.Deserialize("Content/XML/SurfaceEffects.xml", typeof(THSurfaceEffectSettings));
			
			mProjectileCacheDictionary = new Dictionary<THWeapon,THProjectileCache>();
			mExplosionCacheDictionary = new Dictionary<string,THExplosionCache>();
			mParticleManager = new THParticleManager(content);
			
			{
				mSpriteEffectsSheet = (THSpriteSheetData)THXMLDataLoader.Deserialize("Content/Art/Sprites/Packed/SpriteEffects.xml", typeof(THSpriteSheetData));
				// The texture path comes from the deserialized sheet, so the sheet XML must be
				// loaded before this line.
				mSpriteEffectsTexture = content.Load<Texture2D>("Art/Sprites/Packed/"+mSpriteEffectsSheet.mSpriteData.mTextureName);
				
				mSpriteExplosionDictionary = new Dictionary<string, THSpriteExplosionData>();
				mDeathShatterDictionary = new Dictionary<string, THSpriteShatterData>();
				
				// Entries are stored by indexer, so a name repeated in a later file replaces the
				// earlier definition instead of throwing.
				LoadExplosions("Content/XML/Explosions.xml");
				LoadExplosions("Content/XML/ExplosionsEnvironment.xml");
				LoadExplosions("Content/XML/ExplosionsWeapons.xml");
				LoadExplosions("Content/XML/ExplosionsEnemies.xml");
			}
			
			mSurfaceEffectDictionary = new Dictionary<string, THSurfaceEffect>();
			foreach(THSurfaceEffectData surfaceEffectData in surfaceEffectSettings.mSurfaceEffects)
			{
				mSurfaceEffectDictionary[surfaceEffectData.mName] = new THSurfaceEffect(content, surfaceEffectData, this);
			}
			
			// One THEffectLayer per render layer from FIRST up to COUNT, matching the size of
			// mLayers, so any render-layer cast to int indexes a valid slot.
			for(THRenderLayer iRenderLayer = THRenderLayer.FIRST; iRenderLayer < THRenderLayer.COUNT; ++iRenderLayer)
			{
				mLayers[(int)iRenderLayer] = new THEffectLayer();
			}
			
			// Blend state used only by the second (subtract) pass of DrawDistortions.
			mSubtractBlendState = DalviLin.mGraphics.GetSubtractBlendState();
		}
		
		/// <summary>
		/// Each explosion or shatter definition gets its sound effect created once here and
		/// attached to the shared data object; explosions pass mSoundCount, shatters use the
		/// default overload, and definitions with a null or empty sound name get none.
		/// </summary>
		internal void LoadExplosions(string xmlFile)
		{
			var explosionSettings = (THExplosionSettings)THXMLDataLoader.Deserialize(xmlFile, typeof(THExplosionSettings));
			foreach(THSpriteExplosionData spriteExplosionData in explosionSettings.mSpriteExplosions)
			{
				if(string.IsNullOrEmpty(spriteExplosionData.mSoundName) == false)
				{
					THSoundEffect soundEffect = DalviLin.mGame.mAudio.CreateSoundEffect(spriteExplosionData.mSoundName, spriteExplosionData.mSoundCount);
					spriteExplosionData.SetSoundEffect(soundEffect);
				}
				
				mSpriteExplosionDictionary[spriteExplosionData.mName] = spriteExplosionData;
			}
			
			foreach(THSpriteShatterData spriteShatterData in explosionSettings.mDeathShatters)
			{
				if(string.IsNullOrEmpty(spriteShatterData.mSoundName) == false)
				{
					THSoundEffect soundEffect = DalviLin.mGame.mAudio.CreateSoundEffect(spriteShatterData.mSoundName);
					spriteShatterData.SetSoundEffect(soundEffect);
				}
				
				mDeathShatterDictionary[spriteShatterData.mName] = spriteShatterData;
			}
		}
		
		internal void Shutdown()
		{
			mParticleManager.Shutdown();
		}
		
		/// <summary>
		/// Drops every AREA-duration projectile and explosion cache, then empties both explosion
		/// bucket sets of every layer without calling Die on the explosions.
		/// </summary>
		internal void OnPrimaryStateShutdown()
		{
			mParticleManager.OnPrimaryStateShutdown();
			
			//	Clear all areas
			List<THWeapon> areaWeapons = new List<THWeapon>();
			// Keys are collected first because removing from a Dictionary while enumerating it
			// throws InvalidOperationException.
			foreach(var kvp in mProjectileCacheDictionary)
			{
				if(kvp.Key.mWeaponData.mProjectileCacheDuration == THEffectCacheDuration.AREA)
				{
					areaWeapons.Add(kvp.Key);
				}
			}
			
			foreach(THWeapon areaWeapon in areaWeapons)
			{
				mProjectileCacheDictionary.Remove(areaWeapon);
			}
			
			List<string> areaExplosions = new List<string>();
			foreach(var kvp in mExplosionCacheDictionary)
			{
				THExplosionCache cache = kvp.Value;
				
				if(cache.GetDuration() == THEffectCacheDuration.AREA)
				{
					areaExplosions.Add(kvp.Key);
				}
			}
			
			foreach(string areaExplosion in areaExplosions)
			{
				mExplosionCacheDictionary.Remove(areaExplosion);
			}
			
			//	flush explosions
			foreach(THEffectLayer layer in mLayers)
			{
				foreach(List<THSpriteExplosion> bucket in layer.mSpriteExplosionsToAdd)
				{
					bucket.Clear();
				}
				foreach(List<THSpriteExplosion> bucket in layer.mSpriteExplosions)
				{
					bucket.Clear();
				}
			}
		}
		
		/// <summary>
		/// Pausing stops Update entirely; the two calls below pause only the projectile or particle
		/// part of it, and none of the three stops drawing.
		/// </summary>
		internal void SetPaused(bool onoff)
		{
			mPaused = onoff;
		}
		
		internal void SetProjectilesPaused(bool onoff)
		{
			mProjectilesPaused = onoff;
		}
		
		internal void SetParticlesPaused(bool onoff)
		{
			mParticlesPaused = onoff;
		}
		
		/// <summary>
		/// Returns null for an unknown name rather than throwing.
		/// </summary>
		public THSpriteExplosionData GetSpriteExplosionData(string name)
		{
			if(mSpriteExplosionDictionary.ContainsKey(name))
			{
				return mSpriteExplosionDictionary[name];
			}
			return null;
		}
		
		public THSpriteShatterData GetSpriteShatterData(string name)
		{
			if(mDeathShatterDictionary.ContainsKey(name))
			{
				return mDeathShatterDictionary[name];
			}
			return null;
		}
		
		/// <summary>
		/// Uses the shared effects sheet, its texture and the game's sprite effect as the cache's
		/// render resources.
		/// </summary>
		public THExplosionCache CacheExplosion(string name)
		{
			return CacheExplosion(name, mSpriteEffectsSheet.mSpriteData, mSpriteEffectsTexture, DalviLin.mGame.GetSpriteEffect());
		}
		
		/// <summary>
		/// Returns null for a null or empty name or one with no loaded definition. A cache that
		/// already exists is returned as is, so the sprite data, texture and effect passed on later
		/// calls are ignored; for example a first call for a name stores a cache using texture A,
		/// and a second call with texture B still returns the texture-A cache.
		/// </summary>
		public THExplosionCache CacheExplosion(string name, THSpriteData spriteData, Texture2D texture, Effect effect)
		{
			THExplosionCache explosion = null;
			if(String.IsNullOrEmpty(name) == false)
			{
				if(mExplosionCacheDictionary.ContainsKey(name))
				{
					explosion = mExplosionCacheDictionary[name];
				}
				else if(mSpriteExplosionDictionary.ContainsKey(name))
				{
					explosion = new THExplosionCache(mSpriteExplosionDictionary[name], spriteData, texture, effect);
					mExplosionCacheDictionary[name] = explosion;
				}
			}
			
			return explosion;
		}
		
		/// <summary>
		/// Allegiance is taken from the character when one is given, otherwise NONE.
		/// </summary>
		public THSpriteExplosion StartExplosion(string name, Vector2 position, THWeapon weapon = null, THCharacter character = null)
		{
			THAllegiance allegiance = THAllegiance.NONE;
			if(character != null)
			{
				allegiance = character.GetAllegiance();
			}
			return StartExplosion(name, position, weapon, character, null, null, allegiance);
		}
		
		public THSpriteExplosion StartExplosion(string name, Vector2 position, THWeapon weapon, THCharacter character, THAllegiance allegiance)
		{
			return StartExplosion(name, position, weapon, character, null, null, allegiance);
		}
		
		/// <summary>
		/// A null name or an unknown definition yields null; an empty name also yields null because
		/// CacheExplosion rejects it. Only a non-null explosion from the cache is registered, which
		/// plays its sound and files it into a bucket.
		/// </summary>
		public THSpriteExplosion StartExplosion(string name, Vector2 position, THWeapon weapon, THCharacter character, THBaseSprite attachSprite, string attachmentPoint, THAllegiance allegiance)
		{
			THSpriteExplosion explosion = null;
			
			THExplosionCache cache = null;
			if(name != null)
			{
				if(mExplosionCacheDictionary.ContainsKey(name))
				{
					cache = mExplosionCacheDictionary[name];
				}
				else
				{
					cache = CacheExplosion(name);
				}
				
				if(cache != null)
				{
					explosion = cache.StartExplosion(position, weapon, character, attachSprite, attachmentPoint, allegiance);
					
					if(explosion != null)
					{
						AddSpriteExplosion(explosion);
					}
				}
			}
			
			return explosion;
		}
		
		/// <summary>
		/// Layer comes from the explosion definition and the bucket from the sprite's render type.
		/// While Update is iterating (mSafeToAdd false) the explosion is queued instead, because
		/// adding to a List being enumerated by foreach throws; outside Update it goes straight
		/// into the live bucket.
		/// </summary>
		private void AddSpriteExplosion(THSpriteExplosion explosion)
		{
			if(explosion.mExplosionData.GetSoundEffect() != null)
			{
				explosion.PlaySoundEffect();
			}
			
			THEffectLayer layer = mLayers[(int)explosion.mExplosionData.mRenderLayer];
			// An explosion without a sprite (only group explosions) goes to the alpha bucket.
			THRenderType renderType = explosion.GetSprite() != null ? explosion.GetSprite().GetRenderType() : THRenderType.Alpha;
			if(mSafeToAdd)
			{
				layer.mSpriteExplosions[(int)renderType].Add(explosion);
			}
			else
			{
				layer.mSpriteExplosionsToAdd[(int)renderType].Add(explosion);
			}
		}
		
		/// <summary>
		/// Only weapons with a positive mMaxProjectiles get a cache; a weapon already present keeps
		/// its existing cache.
		/// </summary>
		public void CacheProjectiles(THWeapon weapon)
		{
			if(weapon.mWeaponData.mMaxProjectiles > 0)
			{
				THProjectileCache projectileCache = null;
				if(mProjectileCacheDictionary.ContainsKey(weapon))
				{
					projectileCache = mProjectileCacheDictionary[weapon];
				}
				else
				{
					projectileCache = new THProjectileCache(weapon);
					mProjectileCacheDictionary[weapon] = projectileCache;
				}
			}
		}
		
		/// <summary>
		/// Returns null if the weapon was never cached (for example mMaxProjectiles of zero) or its
		/// cache returns no projectile.
		/// </summary>
		public THProjectile FireProjectile(THWeapon weapon, THCharacter character, THAllegiance allegiance, Vector2 position, float angle)
		{
			THProjectile projectile = null;
			
			if(mProjectileCacheDictionary.ContainsKey(weapon))
			{
				projectile = mProjectileCacheDictionary[weapon].FireProjectile(character, allegiance, position, angle);
			
				if(projectile != null)
				{
					AddProjectile(projectile);
				}
			}
			
			return projectile;
		}
		
		/// <summary>
		/// Layer comes from the weapon and bucket from the projectile sprite's render type; the
		/// same queue-while-updating rule as AddSpriteExplosion applies.
		/// </summary>
		private void AddProjectile(THProjectile projectile)
		{
			THEffectLayer layer = mLayers[(int)projectile.mWeapon.GetProjectileRenderLayer()];
			if(mSafeToAdd)
			{
				layer.mProjectiles[(int)projectile.GetSprite().GetRenderType()].Add(projectile);
			}
			else
			{
				layer.mProjectilesToAdd[(int)projectile.GetSprite().GetRenderType()].Add(projectile);
			}
		}
		
		/// <summary>
		/// Returns the live bucket itself, so callers see and can alter the manager's list.
		/// </summary>
		public List<THProjectile> GetProjectiles(THRenderLayer layer, THRenderType renderType)
		{
			return mLayers[(int)layer].mProjectiles[(int)renderType];
		}
		
		public THParticleManager GetParticleManager()
		{
			return mParticleManager;
		}
		
		public THSpriteData GetSpriteEffectsData()
		{ 
			return mSpriteEffectsSheet.mSpriteData;
		}
		
		public Texture2D GetSpriteEffectsTexture()
		{
			return mSpriteEffectsTexture;
		}
		
		/// <summary>
		/// Unlike the other lookups this uses the indexer directly, so an unknown name throws
		/// KeyNotFoundException.
		/// </summary>
		public THSurfaceEffect GetSurfaceEffect(string name)
		{
			return mSurfaceEffectDictionary[name];
		}
		
		internal void OnRoomActivate()
		{
			mParticleManager.OnRoomActivate();
		}
		
		/// <summary>
		/// Notifies and clears every projectile, drops ROOM-duration caches and empties all
		/// explosion buckets.
		/// </summary>
		internal void OnRoomExit()
		{
			//	Clear all projectiles
			foreach(THEffectLayer layer in mLayers)
			{
				foreach(List<THProjectile> bucket in layer.mProjectilesToAdd)
				{
					foreach(THProjectile projectile in bucket)
					{
						projectile.OnRoomExit();
					}
					bucket.Clear();
				}
				
				foreach(List<THProjectile> bucket in layer.mProjectiles)
				{
					foreach(THProjectile projectile in bucket)
					{
						projectile.OnRoomExit();
					}
					bucket.Clear();
				}
			}
			
			//	Clear Room projectile caches
			List<THWeapon> roomWeapons = new List<THWeapon>();
			foreach(var kvp in mProjectileCacheDictionary)
			{
				if(kvp.Key.mWeaponData.mProjectileCacheDuration == THEffectCacheDuration.ROOM)
				{
					roomWeapons.Add(kvp.Key);
				}
			}
			
			foreach(THWeapon roomWeapon in roomWeapons)
			{
				mProjectileCacheDictionary.Remove(roomWeapon);
			}
			
			//	flush explosions
			foreach(THEffectLayer layer in mLayers)
			{
				foreach(List<THSpriteExplosion> bucket in layer.mSpriteExplosionsToAdd)
				{
					// Index advances only past THDamageableRebirthExplosion entries; others die
					// and are removed in place. Example: [A, R, B] gives A dead leaving [R, B], R
					// skipped, B dead leaving [R].
					for(int index = 0; index < bucket.Count;)
					{
						THSpriteExplosion explosion = bucket[index];
						if(explosion is THDamageableRebirthExplosion)
						{
							index++;
						}
						else
						{
							explosion.Die();
							bucket.RemoveAt(index);
						}
					}
					// Clear then removes the skipped rebirth explosions too, without Die being
					// called on them.
					bucket.Clear();
				}
				foreach(List<THSpriteExplosion> bucket in layer.mSpriteExplosions)
				{
					for(int index = 0; index < bucket.Count;)
					{
						THSpriteExplosion explosion = bucket[index];
						if(explosion is THDamageableRebirthExplosion)
						{
							index++;
						}
						else
						{
							explosion.Die();
							bucket.RemoveAt(index);
						}
					}
					bucket.Clear();
				}
			}
			
			//	clear out explosion caches
			List<string> roomExplosions = new List<string>();
			foreach(var kvp in mExplosionCacheDictionary)
			{
				THExplosionCache cache = kvp.Value;
				
				if(cache.GetDuration() == THEffectCacheDuration.ROOM)
				{
					roomExplosions.Add(kvp.Key);
				}
			}
			
			foreach(string roomExplosion in roomExplosions)
			{
				mExplosionCacheDictionary.Remove(roomExplosion);
			}
		}
		
		/// <summary>
		/// Updates one bucket: live items first, finished ones removed after the loop since a
		/// foreach list can't be modified. Queued items are then moved in and updated once in the
		/// same frame. Example: live E spawns F into the to-add list; the while loop moves F in and
		/// updates it, and if F spawns G the loop runs again. Items queued into a bucket already
		/// updated this frame wait in its to-add list until the next Update, and Draw does not show
		/// them meanwhile.
		/// </summary>
		internal void UpdateLayer(THRenderLayer renderLayer, THRenderType renderType, float elapsedFrames)
		{
			THEffectLayer layer = mLayers[(int)renderLayer];
			
			List<THSpriteExplosion> explosions = layer.mSpriteExplosions[(int)renderType];
			List<THSpriteExplosion> explosionsToAdd = layer.mSpriteExplosionsToAdd[(int)renderType];
			List<THSpriteExplosion> explosionsToRemove = layer.mSpriteExplosionsToRemove[(int)renderType];
			foreach(THSpriteExplosion explosion in explosions)
			{
				explosion.Update(elapsedFrames);
				if(explosion.IsFinished())
				{
					explosionsToRemove.Add(explosion);
				}
			}
			foreach(THSpriteExplosion explosion in explosionsToRemove)
			{
				explosions.Remove(explosion);
			}
			explosionsToRemove.Clear();
			while(explosionsToAdd.Count > 0)
			{
				//	update the explosions so that we can detect infinitely-submitting explosions (which we don't allow)
				mExplosionTemp.AddRange(explosionsToAdd);
				explosions.AddRange(explosionsToAdd);
				explosionsToAdd.Clear();
				
				foreach(THSpriteExplosion explosion in mExplosionTemp)
				{
					explosion.Update(elapsedFrames);
					if(explosion.IsFinished())
					{
						explosionsToRemove.Add(explosion);
					}
				}
				
				mExplosionTemp.Clear();
				
				foreach(THSpriteExplosion explosion in explosionsToRemove)
				{
					explosions.Remove(explosion);
				}
				explosionsToRemove.Clear();
			}
			
			// When projectiles are paused, neither live nor queued projectiles are touched, while
			// explosions above still update.
			if(mProjectilesPaused == false)
			{
				List<THProjectile> projectiles = layer.mProjectiles[(int)renderType];
				List<THProjectile> projectilesToAdd = layer.mProjectilesToAdd[(int)renderType];
				List<THProjectile> projectilesToRemove = layer.mProjectilesToRemove[(int)renderType];
				foreach(THProjectile projectile in projectiles)
				{
					projectile.Update(elapsedFrames);
					if(projectile.ShouldRemove())
					{
						projectilesToRemove.Add(projectile);
					}
				}
				foreach(THProjectile projectile in projectilesToRemove)
				{
					projectiles.Remove(projectile);
				}
				projectilesToRemove.Clear();
				while(projectilesToAdd.Count > 0)
				{
					//	update the projectiles so that we can detect infinitely-submitting projectiles (which we don't allow)
					mProjectileTemp.AddRange(projectilesToAdd);
					projectiles.AddRange(projectilesToAdd);
					projectilesToAdd.Clear();
					
					foreach(THProjectile projectile in mProjectileTemp)
					{
						projectile.Update(elapsedFrames);
						if(projectile.ShouldRemove())
						{
							projectilesToRemove.Add(projectile);
						}
					}
					
					mProjectileTemp.Clear();
					
					foreach(THProjectile projectile in projectilesToRemove)
					{
						projectiles.Remove(projectile);
					}
					projectilesToRemove.Clear();
				}
			}
		}
		
		internal void Update(float elapsedFrames)
		{
			if(mPaused)
			{
				return;
			}
			
			// From here until mSafeToAdd is reset, AddSpriteExplosion and AddProjectile queue
			// rather than insert.
			mSafeToAdd = false;
			
			THRenderLayer iRenderLayer = THRenderLayer.FIRST;
			// Only the Alpha and START buckets of layers below TILEMAP_COUNT are updated, plus the
			// Distortion bucket of the TILEMAP_COUNT slot below; other buckets are not updated
			// here.
			for(; iRenderLayer < THRenderLayer.TILEMAP_COUNT; ++iRenderLayer)
			{
				UpdateLayer(iRenderLayer, THRenderType.Alpha, elapsedFrames);
				UpdateLayer(iRenderLayer, THRenderType.START, elapsedFrames);
			}
			
			//	Add one extra update for distortions
			UpdateLayer(THRenderLayer.TILEMAP_COUNT, THRenderType.Distortion, elapsedFrames);
			
			// Reset before the particle update, so anything started after this point goes directly
			// into live buckets.
			mSafeToAdd = true;
			
			if(mParticlesPaused == false)
			{
				mParticleManager.Update(elapsedFrames);
			}
		}
		
		/// <summary>
		/// Draw order for a layer is alpha particles, projectiles per render type, alpha
		/// explosions, additive explosions, then additive particles.
		/// </summary>
		internal void Draw(SpriteBatch spriteBatch, THCamera camera, THRenderLayer renderLayer)
		{
			Effect effect = DalviLin.mGame.GetSpriteEffect();
			THEffectLayer layer = mLayers[(int)renderLayer];
			
			//	particles
			mParticleManager.Draw(DalviLin.mGame.GraphicsDevice, camera, renderLayer, THRenderType.Alpha, BlendState.NonPremultiplied);
			
			//	render projectiles
			for(THRenderType iRenderType = THRenderType.START; iRenderType < THRenderType.COUNT; ++iRenderType)
			{
				List<THProjectile> bucket = layer.mProjectiles[(int)iRenderType];
				if(bucket.Count == 0)
				{
					continue;
				}
				
				// Each projectile render type gets its own batch with the blend state mapped to
				// that type; empty buckets skip the Begin/End pair.
				BlendState blendState = DalviLin.mGraphics.GetBlendState(iRenderType);
				spriteBatch.Begin(SpriteSortMode.Deferred, blendState, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect);
				
				foreach(THProjectile projectile in bucket)
				{
					projectile.Draw(spriteBatch);
				}
				
				spriteBatch.End();
			}
			
			//	Add Alpha sprite explosions
			if(layer.mSpriteExplosions[(int)THRenderType.Alpha].Count > 0)
			{
				// Finished explosions still in the list are skipped.
				spriteBatch.Begin(SpriteSortMode.Texture, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect);
				
				foreach(THSpriteExplosion explosion in layer.mSpriteExplosions[(int)THRenderType.Alpha])
				{
					if(explosion.IsFinished() == false)
					{
						//	Switch in the case of an effect change
						if(explosion.GetEffect() != effect)
						{
							effect = explosion.GetEffect();
							effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
							
							spriteBatch.End();
							spriteBatch.Begin(SpriteSortMode.Texture, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect);
						}
						
						explosion.Draw(spriteBatch);
					}
				}
				
				spriteBatch.End();
			}
			
			//	Add Additive sprite explosions
			if(layer.mSpriteExplosions[(int)THRenderType.Additive].Count > 0)
			{
				spriteBatch.Begin(SpriteSortMode.Texture, BlendState.Additive, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect);
				
				foreach(THSpriteExplosion explosion in layer.mSpriteExplosions[(int)THRenderType.Additive])
				{
					if(explosion.IsFinished() == false)
					{
						//	Switch in the case of an effect change
						if(explosion.GetEffect() != effect)
						{
							effect = explosion.GetEffect();
							effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
							
							spriteBatch.End();
							spriteBatch.Begin(SpriteSortMode.Texture, BlendState.Additive, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect);
						}
						
						explosion.Draw(spriteBatch);
					}
				}
				
				spriteBatch.End();
			}
			
			//	Always flush additive particles after explosions
			mParticleManager.Draw(DalviLin.mGame.GraphicsDevice, camera, renderLayer, THRenderType.Additive, BlendState.Additive);
		}
		
		internal void DrawLighting(SpriteBatch spriteBatch, THCamera camera)
		{
			Effect effect = DalviLin.mGame.GetSpriteEffect();
			
			// Additive particles on the Lighting layer are drawn with NonPremultiplied blend here,
			// not Additive.
			mParticleManager.Draw(DalviLin.mGame.GraphicsDevice, camera, THRenderLayer.Lighting, THRenderType.Additive, BlendState.NonPremultiplied);
			
			//	get lighting layer
			THEffectLayer layer = mLayers[(int)THRenderLayer.Lighting];
			
			//	Add additive sprite explosions
			if(layer.mSpriteExplosions[(int)THRenderType.Additive].Count > 0)
			{
				spriteBatch.Begin(SpriteSortMode.Texture, BlendState.Additive, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect);
				
				foreach(THSpriteExplosion explosion in layer.mSpriteExplosions[(int)THRenderType.Additive])
				{
					if(explosion.IsFinished() == false)
					{
						//	Switch in the case of an effect change
						if(explosion.GetEffect() != effect)
						{
							effect = explosion.GetEffect();
							effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
							
							spriteBatch.End();
							spriteBatch.Begin(SpriteSortMode.Texture, BlendState.Additive, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect);
						}
						
						explosion.Draw(spriteBatch);
					}
				}
				
				spriteBatch.End();
			}
			
			// Projectiles of the five layers listed in mProjectileLightLayers draw their lighting
			// additively, using whatever effect the explosion pass above last switched to.
			for(int iRenderLayer = 0; iRenderLayer < mProjectileLightLayers.Length; ++iRenderLayer)
			{
				layer = mLayers[(int)mProjectileLightLayers[iRenderLayer]];
				
				//	render projectiles
				for(THRenderType iRenderType = THRenderType.START; iRenderType < THRenderType.COUNT; ++iRenderType)
				{
					List<THProjectile> bucket = layer.mProjectiles[(int)iRenderType];
					if(bucket.Count == 0)
					{
						continue;
					}
					
					spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect);
					
					foreach(THProjectile projectile in bucket)
					{
						projectile.DrawLighting(spriteBatch);
					}
					
					spriteBatch.End();
				}
			}
		}
		
		/// <summary>
		/// The TILEMAP_COUNT slot serves as the distortion layer. Its distortion explosions and
		/// particles are drawn twice: first additively with DistortionSign set to 1, then with the
		/// subtract blend state and DistortionSign set to -1. Here every explosion is drawn,
		/// finished or not, and always with the sprite effect.
		/// </summary>
		internal void DrawDistortions(SpriteBatch spriteBatch, THCamera camera)
		{
			GraphicsDevice device = DalviLin.mGame.GraphicsDevice;
			
			Effect spriteEffect = DalviLin.mGame.GetSpriteEffect();
			
			THEffectLayer layer = mLayers[(int)THRenderLayer.TILEMAP_COUNT];
			
			THGraphics.SetEffectParameter(spriteEffect, "DistortionSign", 1f);
			{
				//	Add pre-pass
				if(layer.mSpriteExplosions[(int)THRenderType.Distortion].Count > 0)
				{
					spriteBatch.Begin(SpriteSortMode.Texture, BlendState.Additive, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, spriteEffect);
					
					foreach(THSpriteExplosion explosion in layer.mSpriteExplosions[(int)THRenderType.Distortion])
					{
						explosion.Draw(spriteBatch);
					}
					
					spriteBatch.End();
				}
				
				mParticleManager.Draw(DalviLin.mGame.GraphicsDevice, camera, THRenderLayer.TILEMAP_COUNT, THRenderType.Distortion, BlendState.Additive);
			}
			THGraphics.SetEffectParameter(spriteEffect, "DistortionSign", -1f);
			{
				//	Subtract main pass
				if(layer.mSpriteExplosions[(int)THRenderType.Distortion].Count > 0)
				{
					spriteBatch.Begin(SpriteSortMode.Texture, mSubtractBlendState, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, spriteEffect);
					
					foreach(THSpriteExplosion explosion in layer.mSpriteExplosions[(int)THRenderType.Distortion])
					{
						explosion.Draw(spriteBatch);
					}
					
					spriteBatch.End();
				}
				
				mParticleManager.Draw(DalviLin.mGame.GraphicsDevice, camera, THRenderLayer.TILEMAP_COUNT, THRenderType.Distortion, mSubtractBlendState);
			}
		}
		
		private THSpriteSheetData mSpriteEffectsSheet;
		private Texture2D mSpriteEffectsTexture;
		private Dictionary<string, THSpriteExplosionData> mSpriteExplosionDictionary;
		private Dictionary<string, THSpriteShatterData> mDeathShatterDictionary;
		private Dictionary<string, THSurfaceEffect> mSurfaceEffectDictionary;
		/// <summary>
		/// Keyed by weapon instance; entries live until their duration's clearing event.
		/// </summary>
		private Dictionary<THWeapon, THProjectileCache> mProjectileCacheDictionary;
		/// <summary>
		/// Keyed by explosion name; CacheExplosion fills it and the room-exit and shutdown handlers
		/// remove entries by duration.
		/// </summary>
		private Dictionary<string, THExplosionCache> mExplosionCacheDictionary;
		
		private BlendState mSubtractBlendState;
		
		private bool mPaused = false;
		private bool mProjectilesPaused = false;
		private bool mParticlesPaused = false;
		
		//	gameplay effects
		private THParticleManager mParticleManager;
		
		//	sprite effects
		private THEffectLayer[] mLayers = new THEffectLayer[(int)THRenderLayer.COUNT];
		
		/// <summary>
		/// Scratch lists reused across UpdateLayer calls; each is cleared after use, so they are
		/// empty between calls.
		/// </summary>
		private List<THSpriteExplosion> mExplosionTemp = new List<THSpriteExplosion>();
		private List<THProjectile> mProjectileTemp = new List<THProjectile>();
		
		/// <summary>
		/// False only inside Update, where the Add methods must queue instead of inserting.
		/// </summary>
		private bool mSafeToAdd = true;
		/// <summary>
		/// Render layers whose projectile buckets DrawLighting walks.
		/// </summary>
		private THRenderLayer[] mProjectileLightLayers = new THRenderLayer[]
		{
			THRenderLayer.BG,
			THRenderLayer.PostFG,
			THRenderLayer.FG,
			THRenderLayer.PreFGWater,
			THRenderLayer.Lighting,
		};
	}
}
