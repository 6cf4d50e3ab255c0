/*
 * Keeps a fixed pool of MAX_SPORES drifting spores, created at construction along the top edge of
 * its map-object bounds and parented to it. A countdown, started at a random offset, calls
 * SpawnSpore and is then refilled with mRandom.Next(1, SPAWN_INTERVAL) frames, so each firing
 * respawns at most one idle spore.
 */
namespace WelveRex
{
  using Microsoft.Xna.Framework;
  using Microsoft.Xna.Framework.Content;
  using Microsoft.Xna.Framework.Graphics;

  [THFactory(typeof(THSporeSpawner))]
  class THSporeSpawner: THNPC
  {
    /// <summary>
    /// Maximum number of spores that can be alive at once.
    /// </summary>
    private const int MAX_SPORES = 24;

    /// <summary>
    /// Public, mutable and shared by every spawner; it is truncated to int for each random draw.
    /// </summary>
    public static float SPAWN_INTERVAL = 180; 

    private float mElapsedFrames;
    private ContentManager mContent;

    private RectangleF mBounds;

    private THDriftingSpore[] mSpores;

    /// <summary>
    /// Adds this NPC to the factory.
    /// </summary>
    new public static void AddToFactory()
    {
      THNPCFactory.AddDelegate("THSporeSpawner", Create);
    }

    /// <summary>
    /// Creates this NPC.
    /// </summary>
    new public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
    {
      return new THSporeSpawner(content, npcData, position, mapObject);
    }

    /// <summary>
    /// mapObject is dereferenced at once, so a spawner needs one.
    /// </summary>
    public THSporeSpawner(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
      :base(content, npcData, position, null)
    {
      mBounds = mapObject.GetBounds();
      mContent = content;
      mElapsedFrames = mRandom.Next(0, (int)SPAWN_INTERVAL);

      mSpores = new THDriftingSpore[MAX_SPORES];

      for (int i = 0; i < MAX_SPORES; ++i)
      {
        position.X = mRandom.NextFloat(mBounds.X, mBounds.Right);
        position.Y = mBounds.Top;
        mSpores[i] = (THDriftingSpore)DalviLin.GetGameplay().GetNPCFactory().Create(mContent, null, "DriftingSpore", position, false, false);
        mSpores[i].SetParent(this);
      }
    }

    /// <summary>
    /// Empty body with no call to base, so dying does nothing for this NPC.
    /// </summary>
    public override void Die()
    {
    }

    const int INITIAL_Y_SPACING = 90;
    const int INITIAL_X_SPACING = 24;

    /// <summary>
    /// Takes the first unspawned slot and places it at a random X, halfway down the bounds; returns
    /// false when all are spawned, a result UpdateInternal ignores.
    /// </summary>
    public bool SpawnSpore()
    {
      for (int i = 0; i < MAX_SPORES; ++i)
      {
        if(!mSpores[i].IsSpawned())
        {
          Vector2 position;
          position.X = mRandom.NextFloat(mBounds.X, mBounds.Right);
          position.Y = mBounds.Y + (mBounds.Height * 0.5f);
          mSpores[i].Spawn(position);
          return true;
        }
      }

      return false;
    }

    protected override void UpdateInternal(float elapsedFrames)
    {
      mElapsedFrames -= elapsedFrames;

      if (mElapsedFrames <= 0.0f)
      {
        SpawnSpore();

        // Adding to the remainder keeps any overshoot: a countdown of -2 with a draw of 50 becomes
        // 48.
        mElapsedFrames += mRandom.Next(1, (int)SPAWN_INTERVAL);
      }

      base.UpdateInternal(elapsedFrames);
    }
  }
}
