using System;
using System.Collections.Generic;
using XnaVec2 = Microsoft.Xna.Framework.Vector2;
using XnaVec3 = Microsoft.Xna.Framework.Vector3;
using XnaVec4 = Microsoft.Xna.Framework.Vector4;
using XnaMat = Microsoft.Xna.Framework.Matrix;
using XnaRect = Microsoft.Xna.Framework.Rectangle;
using XnaColor = Microsoft.Xna.Framework.Color;
using XnaMath = Microsoft.Xna.Framework.MathHelper;
using XnaVertex = Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture;
using XnaTexture2D = Microsoft.Xna.Framework.Graphics.Texture2D;
using XnaSpriteEffect = Microsoft.Xna.Framework.Graphics.SpriteEffects;

#if WINDOWS || MACOS || LINUX
using System.Xml.Serialization;
#elif XBOX360
#endif

#if WINDOWS || MACOS || LINUX
namespace WelveRex
{
    // Sticks particles into the tiles or characters they hit
    class THStickToTargetParticlePlugin : THParticlePlugin
    {
        public float mStickFrames = 60;
        public float mEmbedPixels = 2;

        THWeapon mWeapon;

        Dictionary<uint, THParticleAttachStruct> mAttachDictionary;
        Dictionary<uint, THParticleAttachStruct> mNewAttachDictionary; // reused by swapping

        public THStickToTargetParticlePlugin(THParticleBuffer buffer, THWeapon weapon)
        {
            mWeapon = weapon;
            mAttachDictionary = new Dictionary<uint,THParticleAttachStruct>(buffer.GetParticles().Length/2);
            mNewAttachDictionary = new Dictionary<uint, THParticleAttachStruct>(buffer.GetParticles().Length / 2);
        }

        public override void Update(THParticleBuffer buffer, float elapsedFrames, bool newlySpawnedOnly = false)
        {
            int count, index;
            if(newlySpawnedOnly) {
                count = buffer.GetSpawnCount();
                index = buffer.GetSpawnStart();
            } else {
                count = buffer.GetAliveCount();
                index = buffer.GetOldestIndex();
            }

            if (count == 0) {
                mAttachDictionary.Clear();
                mNewAttachDictionary.Clear();
                return;
            }

            THParticle[] particles = buffer.GetParticles();
            THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer().GetTileMapGroup();

            const bool SWEPT = false;
            const uint COLLIDE_MASK = 0x03000000u;

            for (int i = 0; i < count; i++)
            {
                uint id = particles[index].mID;

                // if currently sticking
                if(mAttachDictionary.ContainsKey(id)) {
                    THParticleAttachStruct attach = mAttachDictionary[id];

                    // And it is attached to an NPC
                    if(attach.mAttachNPC != null) {
                        // If that NPC is still alive
                        if(attach.mAttachNPC.IsAlive()) {
                            // stick the particle to that NPC
                            THBaseSprite sprite = attach.mAttachNPC.GetSprite();

                            // Special case multiple collidables, we use the pertinent child collidable's bounds
                            if(sprite is THMultiSprite && attach.mMultiCollidableIndex != -1) {
                                THCollidable bounds = attach.mAttachNPC.GetWorldCollisionBounds();
                                if(bounds.mType == THCollidableType.MULTI) {
                                    THCollidable childBounds = bounds.GetChildCollision(attach.mMultiCollidableIndex);

                                    particles[index].mPosition = childBounds.GetCenter() + attach.mAttachOffset;
                                }
                            // normal sprite / collidable characters update their position here based
                            // on the last frame's offset
                            } else {
                                XnaSpriteEffect flip = sprite.GetFlip();
                                XnaVec2 offset = attach.mAttachOffset;
                                float angle = sprite.GetAngle() + attach.mAngleOffset;
                                if(flip != attach.mAttachFlip) {
                                    if(flip == XnaSpriteEffect.FlipHorizontally || attach.mAttachFlip == XnaSpriteEffect.FlipHorizontally) {
                                        offset.X = -offset.X;
                                        angle = XnaMath.Pi - angle;
                                    } else if(flip == XnaSpriteEffect.FlipVertically || attach.mAttachFlip == XnaSpriteEffect.FlipVertically) {
                                        offset.Y = -offset.Y;
                                        angle = XnaMath.TwoPi - angle;
                                    }
                                }
                                XnaMat rotation = XnaMat.CreateRotationZ(sprite.GetAngle() - attach.mSpriteAttachAngle);
                                XnaVec2 vec = XnaVec2.Transform(offset, rotation);
                                particles[index].mRotation = angle;
                                particles[index].mPosition = sprite.GetPosition() + vec;
                            }

                            // Add to new attach dictionary
                            mNewAttachDictionary[id] = attach;
                        }
                        // NPC is dead, then extinguish our particle
                        else {
                            particles[index].mTotalElapsedFrames = particles[index].mMaxAge;
                        }
                    }
                    else {
                        // Add to new attach dictionary
                        mNewAttachDictionary[id] = attach;
                    }

                } else {
                    const bool testOneWays = true;
                    const bool respondToClosedDoor = true;

                    THCollisionResults tileCollision = new THCollisionResults();
                    THParticleAttachStruct attachStruct = new THParticleAttachStruct();

                    RectangleF world = buffer.GetScaledLocalBounds(index);
                    XnaVec2 start = particles[index].mPosition;
                    XnaVec2 velocity = particles[index].mVelocity;

                    if (THPhysics.ComputeMovingLineCollision(start, velocity, world.X, world.Width, elapsedFrames, tileMapGroup, SWEPT, testOneWays,
                                                             respondToClosedDoor, COLLIDE_MASK, out tileCollision, true)) {
                        THDamageResult damageResult = DalviLin.GetGameplay().GetCurrentRoom().DamageTile(tileCollision.mTileIndex, mWeapon);

                        if(!damageResult.HasFlag(THDamageResult.DIED)) {
                            particles[index].mPosition = tileCollision.mNewPosition + XnaVec2.Normalize(velocity) * mEmbedPixels;
                            particles[index].mVelocity = XnaVec2.Zero;
                            particles[index].mTotalElapsedFrames = 0;
                            particles[index].mAge = 0;
                            particles[index].mMaxAge = mStickFrames;
                        }

                        // Order of precedence seems to be a workaround of sorts for shrapnel weapons (which are mWhite currently anyway)
                        mNewAttachDictionary[particles[index].mID] = attachStruct;
                    }
                    else {
                        THCollidable particleBounds = buffer.GetCollidable(index);
                        tileCollision.mMultiCollidableIndex = -1;
                        var charDamageResult = mWeapon.ComputeCharacterCollisionAndDamage(DalviLin.GetGameplay().GetHero(), THAllegiance.FRIEND, particleBounds, ref tileCollision);
                        if (charDamageResult != THDamageResult.NONE && tileCollision.mCharacter != null)
                        {
                            particles[index].mPosition = tileCollision.mNewPosition + XnaVec2.Normalize(velocity) * mEmbedPixels;
                            particles[index].mVelocity = XnaVec2.Zero;
                            particles[index].mTotalElapsedFrames = 0;
                            particles[index].mAge = 0;
                            particles[index].mMaxAge = mStickFrames;

                            attachStruct.mAttachNPC = tileCollision.mCharacter;
                            attachStruct.mMultiCollidableIndex = tileCollision.mMultiCollidableIndex;

                            THBaseSprite sprite = tileCollision.mCharacter.GetSprite();

                            // Special case multiple collidables, we use the pertinent child collidable's bounds
                            if (sprite is THMultiSprite && tileCollision.mMultiCollidableIndex != -1)
                            {
                                THCollidable charBounds = sprite.GetWorldCollisionBounds();

                                if (charBounds.mType == THCollidableType.MULTI)
                                {
                                    THCollidable childBounds = charBounds.GetChildCollision(tileCollision.mMultiCollidableIndex);
                                    attachStruct.mAttachOffset = particles[index].mPosition - childBounds.GetCenter();
                                }
                            }
                            else
                            {
                                attachStruct.mAttachOffset = particles[index].mPosition - sprite.GetPosition();
                                attachStruct.mAngleOffset = particles[index].mRotation - sprite.GetAngle();
                                attachStruct.mSpriteAttachAngle = sprite.GetAngle();
                                attachStruct.mAttachFlip = sprite.GetFlip();
                            }

                            mNewAttachDictionary[particles[index].mID] = attachStruct;
                        }
                    }
                }

                index = (index + 1) % particles.Length;
            }

            mAttachDictionary.Clear();
            var swap = mNewAttachDictionary; mNewAttachDictionary = mAttachDictionary; mAttachDictionary = swap;
            
        }
    }
}
#endif
