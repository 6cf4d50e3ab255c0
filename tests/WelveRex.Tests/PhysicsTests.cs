using Microsoft.Xna.Framework;
using Xunit;

namespace WelveRex.Tests
{
	/// <summary>
	/// Moving rectangles against a small tile map built in code: 8x8 tiles of 16 pixels, all open
	/// except a solid floor on row 6 (y 96..112), a solid wall on column 5 (x 80..96) and a
	/// one-way platform on row 3 (y 48..64) over columns 0..2.
	/// </summary>
	[Collection("Game")]
	public class PhysicsTests
	{
		private static readonly RectangleF Box = new RectangleF(0, 0, 16, 16);
		private readonly GameHost mHost;

		public PhysicsTests(GameHost host)
		{
			mHost = host;
		}

		private static THTileMapGroup BuildMap()
		{
			THTileMapGroup map = new THTileMapGroup().CloneBlankMap(new Rectangle(0, 0, 8, 8));
			for (int i = 0; i < map.GetTilesLength(); i++)
			{
				map.SetPassable(i, true);
			}
			for (int x = 0; x < 8; x++)
			{
				map.SetPassable(map.GetTileIndex(x, 6), false);
			}
			for (int y = 0; y < 6; y++)
			{
				map.SetPassable(map.GetTileIndex(5, y), false);
			}
			for (int x = 0; x < 3; x++)
			{
				map.SetPassable(map.GetTileIndex(x, 3), false);
			}
			map.SetCollisionShape(new Rectangle(0, 3, 3, 1), THTileCollisionShape.PLATFORM);
			return map;
		}

		private THCollisionResults Move(Vector2 position, Vector2 velocity, out bool collided)
		{
			bool hit = false;
			THCollisionResults results = mHost.Invoke(() =>
			{
				THCollisionResults r;
				hit = THRectanglePhysics.ComputeCollision(BuildMap(), position, Box, velocity, 1.0f, false, out r);
				return r;
			});
			collided = hit;
			return results;
		}

		[Fact]
		public void FallingBoxStopsOnTopOfSolidFloor()
		{
			// Bottom edge goes from 92 to 100, 4 pixels into the floor at 96.
			THCollisionResults r = Move(new Vector2(48, 76), new Vector2(0, 8), out bool collided);

			Assert.True(collided);
			Assert.Equal(80f, r.mNewPosition.Y);
			Assert.Equal(0f, r.mNewVelocity.Y);
			Assert.True((r.mCollisionDirs & THCollisionDirs.Bottom) != 0, "dirs: " + r.mCollisionDirs);
		}

		[Fact]
		public void BoxMovingRightStopsAgainstWall()
		{
			// Right edge goes from 78 to 84, 4 pixels into the wall at 80.
			THCollisionResults r = Move(new Vector2(62, 20), new Vector2(6, 0), out bool collided);

			Assert.True(collided);
			Assert.Equal(64f, r.mNewPosition.X);
			Assert.Equal(0f, r.mNewVelocity.X);
			Assert.True((r.mCollisionDirs & THCollisionDirs.Right) != 0, "dirs: " + r.mCollisionDirs);
		}

		[Fact]
		public void BoxRisingThroughPlatformPassesFromBelow()
		{
			// Top edge goes from 70 to 58, across the platform line at 48..64.
			THCollisionResults r = Move(new Vector2(16, 70), new Vector2(0, -12), out bool collided);

			Assert.False(collided);
			Assert.Equal(58f, r.mNewPosition.Y);
			Assert.Equal(-12f, r.mNewVelocity.Y);
		}

		[Fact]
		public void BoxFallingOntoPlatformLandsOnIt()
		{
			// Bottom edge goes from 40 to 52, crossing the platform top at 48 from above.
			THCollisionResults r = Move(new Vector2(16, 24), new Vector2(0, 12), out bool collided);

			Assert.True(collided);
			Assert.Equal(32f, r.mNewPosition.Y);
			Assert.Equal(0f, r.mNewVelocity.Y);
		}

		[Fact]
		public void CanDropThroughPlatformButNotThroughFloor()
		{
			mHost.Invoke(() =>
			{
				THTileMapGroup map = BuildMap();
				Assert.True(map.CanFallThroughPlatform(new RectangleF(16, 32, 16, 16)));
				Assert.False(map.CanFallThroughPlatform(new RectangleF(16, 80, 16, 16)));
			});
		}

		[Fact]
		public void PointOutsideMapCountsAsSolid()
		{
			mHost.Invoke(() =>
			{
				THTileMapGroup map = BuildMap();
				Assert.False(THPhysics.ComputePointCollision(new Vector2(8, 8), map, out THCollisionResults inside));
				Assert.True(THPhysics.ComputePointCollision(new Vector2(8, 200), map, out THCollisionResults outside));
			});
		}
	}
}
