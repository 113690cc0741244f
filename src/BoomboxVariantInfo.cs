/*
 * Holds one boombox variant's prefab name, display text, category key, texture prefix, colors,
 * infinity flag and secret-shop type.
 */
using UnityEngine;

namespace WELVOTO.HachimiMusic.REPO;

public sealed class BoomboxVariantInfo
{
    public string PrefabName;

    public string DisplayName;

    public string CategoryKey;

    public string Description;

    public string TexturePrefix;

    public Color AccentColor;

    public Color BodyTint;

    public bool IsInfinity;

    public SemiFunc.itemSecretShopType SecretShopType;
}
