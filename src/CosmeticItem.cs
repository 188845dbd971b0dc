/*
 * Plain catalogue data. Every cosmetic carries an id, a price and an optional limited window; the
 * water, glass and pencil subclasses add colours and resource names. Their load methods join an
 * AppController path with that name.
 */
using UnityEngine;
using Five;

namespace Water
{
    /// <summary>
    /// One cosmetic of the catalogue in Cosmetics. A limited item reads its start and finish from its remote-vars
    /// collection.
    /// </summary>
    public class CosmeticItem
    {
        public string id;
        public int price;
        public bool isLimited;
        public string remoteVarsCollection;
        public long limitedStart;
        public long limitedFinish;

        public void SetupRemoteVars()
        {
            if (string.IsNullOrEmpty(remoteVarsCollection))
            {
                return;
            }
            // The window is read only when a collection is named; otherwise the stored values
            // stay. Both values are read as int and widened to long.
            limitedStart = RemoteVars.Get<int>(remoteVarsCollection, "start");
            limitedFinish = RemoteVars.Get<int>(remoteVarsCollection, "finish");
        }

        public int GetPrice()
        {
            // The stored price is returned unchanged.
            return price;
        }
    }

    public class CosmeticWater : CosmeticItem
    {
        public Color color;
        public string bundleName;
    }

    public class CosmeticGlass : CosmeticItem
    {
        public Color color;
        public string resourcesName;
        public string faceSad;
        public string faceHappy;
        public string faceExcited;

        public Sprite LoadGlassSprite()
        {
            // The path is ResourcesCosmeticsGlassPath followed by resourcesName. Resources.Load
            // returns null when no sprite is found there.
            return Resources.Load<Sprite>(AppController.ResourcesCosmeticsGlassPath + resourcesName);
        }

        public Sprite LoadFaceHappySprite()
        {
            return Resources.Load<Sprite>(AppController.ResourcesCosmeticsFacePath + faceHappy);
        }
    }

    public class CosmeticPencil : CosmeticItem
    {
        public string resourcesName;
        public Color inkColor;

        public Sprite LoadSprite()
        {
            // The pencil path is built the same way from ResourcesCosmeticsPencilPath.
            return Resources.Load<Sprite>(AppController.ResourcesCosmeticsPencilPath + resourcesName);
        }
    }
}
