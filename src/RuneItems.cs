/*
 * Defines ten rune items and adds them to the game once vanilla prefabs are available. Register
 * only subscribes AddRunes. AddRunes unsubscribes itself, loads the rune model from an embedded
 * asset bundle once, then for each entry in Runes clones the placeholder prefab, swaps in the
 * model, adds a glow in the rune's colour and adds the item to ItemManager. The descriptions and
 * some glow colours are built while the Runes array is initialised. They read the rarity catalog,
 * so an unknown rarity id throws during that initialisation. Icons come from embedded PNGs, with a
 * generated diamond token as the fallback.
 */
using System;
using System.IO;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Runecarved
{
    // Nine runes plus the Rune of Valheim, which only the Rune of Nidavellir
    // yields. Every prefab is prefixed `ValreRio_Rune`.
    internal static class RuneItems
    {
        /// <summary>
        /// Each rune is created as a clone of this vanilla prefab. ApplyModel replaces its look and
        /// colliders only if the bundle model loads.
        /// </summary>
        private const string PlaceholderBasePrefab = "Ruby";
        private const string DestructiveColor = "#E03030";
        private const string UpgradeColor = "#2E8B57";
        // Embedded asset bundle holding the rune model.
        private const string BundleResource = "Bundles.runebundle";
        /// <summary>
        /// This path must match an asset name in the bundle exactly. If it does not, the warning in
        /// LoadModelPrefab lists the names the bundle actually contains.
        /// </summary>
        private const string BundlePrefabPath = "assets/rune/rune.prefab";

        // Every rune wraps its core effect sentence in one of these colours.
        private static string Red(string text) => "<color=" + DestructiveColor + ">" + text + "</color>";
        /// <summary>
        /// Red marks destructive verbs and Up marks upgrade verbs in the descriptions.
        /// </summary>
        private static string Up(string text) => "<color=" + UpgradeColor + ">" + text + "</color>";

        // Glow colour of a rarity, taken from the rarity catalog.
        private static Color RarityGlowColor(string id)
        {
            // This runs while Runes is being built. A missing rarity id therefore stops the whole
            // class from initialising rather than giving a wrong colour.
            if (!ItemRarityCatalog.TryGet(id, out ItemRarityDefinition rarity))
            {
                throw new InvalidOperationException("Unknown item rarity '" + id + "'.");
            }
            return rarity.GlowColor;
        }

        // A quality's name, tinted the way it renders on an item.
        private static string Rarity(string id)
        {
            ItemRarityCatalog.TryGet(id, out ItemRarityDefinition rarity);
            // This produces the rarity's display name wrapped in a colour tag with its tooltip
            // colour.
            return "<color=" + rarity.TooltipColor + ">" + rarity.DisplayName + "</color>";
        }

        // Looks up a rune's glow colour by its prefab name.
        public static bool TryGetRuneColor(string prefabName, out Color color)
        {
            // The match is exact, including the ValreRio_Rune prefix.
            foreach (RuneDefinition definition in Runes)
            {
                // The comparison is ordinal. On a miss the out colour is default(Color), which has
                // every channel at zero.
                if (definition.PrefabName == prefabName)
                {
                    color = definition.Color;
                    return true;
                }
            }
            color = default(Color);
            return false;
        }

        // Glow colours for runes that do not use a rarity colour.
        private static readonly Color RuneYellow = new Color(1.0f, 0.85f, 0.30f);
        private static readonly Color RuneRed = new Color(224f / 255f, 48f / 255f, 48f / 255f);

        /// <summary>
        /// The array order is the order in which AddRunes creates and registers the items.
        /// </summary>
        private static readonly RuneDefinition[] Runes =
        {
            new RuneDefinition(
                prefabName: "ValreRio_RuneAsgard",
                displayName: "Rune of Asgard",
                description: Red("Removes") + " one random modifier from an item and adds one new random modifier.",
                color: RuneYellow),
            new RuneDefinition(
                prefabName: "ValreRio_RuneMidgard",
                displayName: "Rune of Midgard",
                description: Up("Upgrades") + " a normal item to " + Rarity("magic") + " and adds one random modifier.",
                color: RarityGlowColor("magic")),
            new RuneDefinition(
                prefabName: "ValreRio_RuneVanaheim",
                displayName: "Rune of Vanaheim",
                description: Up("Upgrades") + " a " + Rarity("magic") + " item to " + Rarity("rare") + " and adds one random modifier.",
                color: RarityGlowColor("rare")),
            new RuneDefinition(
                prefabName: "ValreRio_RuneAlfheim",
                displayName: "Rune of Alfheim",
                description: Up("Upgrades") + " a " + Rarity("rare") + " item to " + Rarity("epic") + " and adds one random modifier.",
                color: RarityGlowColor("epic")),
            new RuneDefinition(
                prefabName: "ValreRio_RuneJotunheim",
                displayName: "Rune of Jotunheim",
                description: "Adds an additional modifier to an " + Rarity("epic") + " item, up to 4.",
                color: RarityGlowColor("epic")),
            new RuneDefinition(
                prefabName: "ValreRio_RuneMuspelheim",
                displayName: "Rune of Muspelheim",
                description: Red("Destroys") + " an item of " + Rarity("magic") + " rarity or higher and grants the corresponding rune.",
                color: RuneRed),
            new RuneDefinition(
                prefabName: "ValreRio_RuneNiflheim",
                displayName: "Rune of Niflheim",
                description: "Randomizes the values of all modifiers on an item.",
                color: RuneYellow),
            new RuneDefinition(
                prefabName: "ValreRio_RuneHel",
                displayName: "Rune of Hel",
                description: "Randomly modifies or " + Red("destroys") + " an " + Rarity("epic") + " item. Items modified cannot be further altered by other runes.",
                color: RuneRed),
            new RuneDefinition(
                prefabName: "ValreRio_RuneNidavellir",
                displayName: "Rune of Nidavellir",
                description: Red("Destroys") + " an item and grants a Rune of Valheim holding one random modifier of the sacrificed item.",
                color: RuneRed),
            new RuneDefinition(
                prefabName: "ValreRio_RuneValheim",
                displayName: "Rune of Valheim",
                description: "Applies its stored modifier to an item of the same type as the sacrificed item. Only obtainable via the Rune of Nidavellir.",
                color: RarityGlowColor("epic"))
        };

        private sealed class RuneDefinition
        {
            public RuneDefinition(string prefabName, string displayName, string description,
                Color color)
            {
                PrefabName = prefabName;
                DisplayName = displayName;
                Description = description;
                Color = color;
            }

            public string PrefabName { get; }
            public string DisplayName { get; }
            public string Description { get; }
            public Color Color { get; }
        }

        public static void Register()
        {
            // This only subscribes. The items are created later, when Jotunn raises the event.
            PrefabManager.OnVanillaPrefabsAvailable += AddRunes;
        }

        // Loads the rune model from the embedded asset bundle. Returns null, and
        // the placeholder model is kept, when anything goes wrong.
        private static GameObject LoadModelPrefab()
        {
            try
            {
                using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(BundleResource))
                {
                    if (resource == null)
                    {
                        Jotunn.Logger.LogWarning(
                            "Rune bundle resource not found; using the placeholder model.");
                        return null;
                    }
                    AssetBundle bundle = AssetBundle.LoadFromStream(resource);
                    if (bundle == null)
                    {
                        Jotunn.Logger.LogWarning(
                            "Rune bundle could not be loaded; using the placeholder model.");
                        return null;
                    }
                    // The result may still be null after the warning. AddRunes then skips
                    // ApplyModel and every rune keeps the base prefab's look.
                    GameObject model = bundle.LoadAsset<GameObject>(BundlePrefabPath);
                    if (model == null)
                    {
                        Jotunn.Logger.LogWarning("'" + BundlePrefabPath + "' not found in the rune bundle. Assets: " +
                            string.Join(", ", bundle.GetAllAssetNames()));
                    }
                    return model;
                }
            }
            catch (Exception ex)
            {
                // Any exception while loading only downgrades the runes to the placeholder model.
                Jotunn.Logger.LogWarning("Failed to load the rune model: " + ex.Message);
                return null;
            }
        }

        // Puts the model's mesh and materials on the first renderer of the
        // prefab and hides the others.
        private static void ApplyModel(GameObject prefab, GameObject model)
        {
            // Passing true also finds components on inactive children.
            MeshFilter meshFilter = model.GetComponentInChildren<MeshFilter>(true);
            MeshRenderer meshRenderer = model.GetComponentInChildren<MeshRenderer>(true);
            // Without both a mesh and its materials, the prefab is left completely unchanged,
            // colliders included.
            if (meshFilter == null || meshRenderer == null)
            {
                return;
            }

            MeshRenderer[] existing = prefab.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < existing.Length; i++)
            {
                MeshRenderer slot = existing[i];
                // The first renderer in GetComponentsInChildren order takes the model. Every later
                // renderer is disabled, not destroyed, so only one mesh shows.
                if (i > 0)
                {
                    slot.enabled = false;
                    continue;
                }
                MeshFilter filter = slot.GetComponent<MeshFilter>();
                if (filter == null)
                {
                    // A MeshRenderer needs a MeshFilter to draw anything, so one is added if
                    // missing.
                    filter = slot.gameObject.AddComponent<MeshFilter>();
                }
                filter.sharedMesh = meshFilter.sharedMesh;
                slot.sharedMaterials = meshRenderer.sharedMaterials;
                // Copying the model child's local transform keeps its offset, rotation and scale
                // relative to the slot's parent.
                slot.transform.localPosition = meshFilter.transform.localPosition;
                slot.transform.localRotation = meshFilter.transform.localRotation;
                slot.transform.localScale = meshFilter.transform.localScale;
            }

            // Replace the prefab's colliders with the model's box collider, if any.
            BoxCollider fitted = model.GetComponentInChildren<BoxCollider>(true);
            if (fitted == null)
            {
                return;
            }
            // The collider list is taken before the new box is added, so the loop never destroys
            // the replacement.
            foreach (Collider leftover in prefab.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.Destroy(leftover);
            }
            BoxCollider box = prefab.AddComponent<BoxCollider>();
            box.center = fitted.center;
            box.size = fitted.size;
        }

        private static void AddRunes()
        {
            // Unsubscribing first means a later raise of the event cannot register the runes a
            // second time.
            PrefabManager.OnVanillaPrefabsAvailable -= AddRunes;

            // The model is loaded once and shared by all ten runes.
            GameObject model = LoadModelPrefab();
            foreach (RuneDefinition definition in Runes)
            {
                var config = new ItemConfig
                {
                    Name = definition.DisplayName,
                    Description = definition.Description,
                    Enabled = false,
                    Icons = new[] { LoadIcon(definition.PrefabName) ?? CreatePlaceholderIcon(definition.Color) }
                };

                CustomItem item = new CustomItem(definition.PrefabName, PlaceholderBasePrefab, config);

                if (model != null)
                {
                    ApplyModel(item.ItemPrefab, model);
                }
                // The glow is added whether or not the bundle model was applied.
                RuneDropFeedback.AddGlow(item.ItemPrefab, definition.Color);

                // Runes of Valheim do not stack.
                if (definition.PrefabName == "ValreRio_RuneValheim")
                {
                    // Only this prefab changes its stack size. All other runes keep the base
                    // prefab's value.
                    item.ItemDrop.m_itemData.m_shared.m_maxStackSize = 1;
                }

                ItemManager.Instance.AddItem(item);
            }
        }

        // Icons are embedded assembly manifest resources under `Icons.<rune>.png`.
        private static Sprite LoadIcon(string prefabName)
        {
            // Prefab name minus "ValreRio_Rune": Asgard.png, Midgard.png...
            string runeName = prefabName.Substring(RuneGui.RunePrefabPrefix.Length);
            // For example, ValreRio_RuneHel maps to "Icons.Hel.png".
            return LoadIconResource("Icons." + runeName + ".png");
        }

        internal static Sprite LoadIconResource(string resource)
        {
            using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (resourceStream == null)
                {
                    // A missing resource gives null, and the caller falls back to the placeholder
                    // icon.
                    return null;
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    resourceStream.CopyTo(ms);
                    // The 2x2 size is only a starting size. LoadImage resizes the texture to the
                    // PNG's real dimensions.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // ImageConversion is resolved by reflection because it moved
                    // between modules across Unity versions.
                    System.Type imageConversion = System.Type.GetType(
                        "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                    // If the type cannot be found, GetType returns null and the ?. makes loadImage
                    // null too. Both lead to the warning path below.
                    System.Reflection.MethodInfo loadImage = imageConversion?.GetMethod(
                        "LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
                    if (loadImage == null || !(bool)loadImage.Invoke(null, new object[] { tex, ms.ToArray() }))
                    {
                        Jotunn.Logger.LogWarning("Could not load icon resource '" + resource + "'.");
                        // The unused texture is destroyed so a failed load does not leave it
                        // behind.
                        UnityEngine.Object.Destroy(tex);
                        return null;
                    }
                    // The sprite covers the whole texture, using its loaded size, with its pivot
                    // at the centre.
                    return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
        }

        // Flat-coloured rune token with a dark border, used when a rune has no icon.
        // The border darkens each rune's signature colour instead of using
        // one fixed brown, keeping the placeholder consistent with the style.
        internal static Sprite CreatePlaceholderIcon(Color color)
        {
            const int size = 64;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var pixels = new Color[size * size];
            // For a 64-pixel texture the centre is 31.5, so the shape is symmetric between pixels
            // 31 and 32. The outer radius is 26.88 and the inner radius 23.88, leaving a 3-unit
            // border band.
            float center = (size - 1) / 2f;
            float outer = size * 0.42f;
            float inner = outer - 3f;
            // The border keeps 40% of each colour channel and is fully opaque.
            Color border = new Color(color.r * 0.4f, color.g * 0.4f, color.b * 0.4f, 1f);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Summing the x and y distances gives a diamond. For example, pixel (31,10)
                    // scores 0.5 + 21.5 = 22 and gets the fill colour. Pixel (31,6) scores 26 and
                    // lands in the border band. Pixel (0,0) scores 63 and stays transparent.
                    float distance = Mathf.Abs(x - center) + Mathf.Abs(y - center);
                    Color pixel = Color.clear;
                    if (distance <= inner)
                    {
                        pixel = color;
                    }
                    else if (distance <= outer)
                    {
                        pixel = border;
                    }
                    // The index is y * size + x, the row-by-row order that SetPixels reads.
                    pixels[y * size + x] = pixel;
                }
            }

            tex.SetPixels(pixels);
            // Apply uploads the written pixels so the sprite shows them.
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }
    }
}
