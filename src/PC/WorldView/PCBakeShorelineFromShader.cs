/*
 * Renders a shoreline texture for each terrain section by pointing an orthographic camera, which
 * uses a bake shader material, at a thin depth slab around the shallow water level. It then reads
 * the result back into a CPU texture. Bake prepares the shared state (camera range, shader Range
 * and Blur, scene lights), gathers the terrains and runs PerformBake once per pass. PerformBake
 * calls BakeForTerrain for every terrain and then recentres the camera on the terrain at the
 * origin. BakeForTerrain renders into a temporary render texture, copies it into a Texture2D that
 * is reused across calls through a ref parameter, and un-premultiplies colour by alpha.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using PC.TerrainGrid;
using Zenject;
using Sirenix.OdinInspector;

namespace PC.WorldView
{
    public class PCBakeShorelineFromShader : SerializedMonoBehaviour
    {
        [Inject] public PCTerrainGridManager TerrainGridManager;

        public Camera BakeCamera;

        /// <summary>
        /// Half the thickness of the camera's depth slab around the shallow water level; Bake sets
        /// the near and far clip planes to that level plus and minus this value.
        /// </summary>
        public float Margin = 0.02f;
        public bool PNGWithAlpha = true;
        public bool ApplyToDefaultWaterMaterial = true;
        public Material DefaultWaterMaterial;

        public Material ShorelineBakeShaderMaterial;

        public bool SavePNG = false;

        /// <summary>
        /// Progress counts processed texture rows across all terrains and passes, and MaxProgress
        /// is the matching total set in BakeForTerrain.
        /// </summary>
        private float Progress;
        private float MaxProgress;
        private float LastUpdateProgressTime;
        private int SmoothCount = 1;

        void Start()
        {
            gameObject.SetActive(false);
        }
        /// <summary>
        /// Returns only the millisecond part of the current clock time, a value from 0 to 999, not
        /// a running total.
        /// </summary>
        float GetCurrentTime()
        {
            return DateTime.Now.Millisecond;
        }

        /// <summary>
        /// Runs the whole bake. dstRT is the render target, and a temporary one is taken when it is
        /// null. passCount repeats the full terrain sweep, and onlyMain limits the sweep to the
        /// grid controller's main section.
        /// </summary>
        private void Bake(RenderTexture srcRT, RenderTexture dstRT, bool savePNGs = false, int passCount = 1, bool onlyMain = false)
        {
            bool wasActive = BakeCamera.gameObject.activeSelf;
            BakeCamera.gameObject.TrySetActive(true);

            // The original shader values are saved so they can be put back after the bake
            // overrides them with Range 32 and Blur 1.
            float originalRange = ShorelineBakeShaderMaterial.GetFloat(ShaderPropertyIDs.Range);
            float originalBlur = ShorelineBakeShaderMaterial.GetFloat(ShaderPropertyIDs.Blur);

            ShorelineBakeShaderMaterial.SetFloat(ShaderPropertyIDs.Range, 32);
            ShorelineBakeShaderMaterial.SetFloat(ShaderPropertyIDs.Blur, 1.0f);

            int terrainSize = TerrainGridManager.TerrainSize;
            // Integer division: a terrain size of 1000 gives an orthographic size of 500, so the
            // view spans the full 1000-unit width.
            BakeCamera.orthographicSize = terrainSize / 2;
            // The clip planes bound a slab 2 × Margin deep: with ShallowWaterLevel 10 and Margin
            // 0.02, near is -10.02 and far is -9.98.
            BakeCamera.nearClipPlane = -(TerrainGridManager.WaterManager.ShallowWaterLevel + Margin);
            BakeCamera.farClipPlane = -(TerrainGridManager.WaterManager.ShallowWaterLevel - Margin);

            Light[] lights = UnityEngine.Object.FindObjectsOfType<Light>();
            List<Light> disabledLights = new List<Light>();
            // Every enabled light whose direct parent is not this object is switched off for the
            // render and recorded. As a result only lights under this object affect the bake, and
            // exactly the lights switched off here are re-enabled later.
            foreach (var light in lights)
            {
                if (light.transform.parent != this.transform && light.enabled)
                {
                    light.enabled = false;
                    disabledLights.Add(light);
                }
            }

            Texture2D texture = null;

            try
            {
                List<Terrain> terrains = new List<Terrain>();

                if (onlyMain)
                {
                    var ctr = UnityEngine.Object.FindObjectOfType<PCTerrainGridController>();
                    if (ctr)
                    {
                        var main = ctr.GetMainTerrainSection;
                        if (main)
                        {
                            // ThisTerrain is refreshed when it is missing or belongs to another
                            // object, so the terrain added below is the section's own.
                            if (main.ThisTerrain == null || main.ThisTerrain.transform != main.transform)
                            {
                                main.ThisTerrain = main.GetComponent<Terrain>();
                            }

                            terrains.Add(ctr.GetMainTerrainSection.ThisTerrain);
                        }
                    }
                }
                else
                {
                    terrains.AddRange(UnityEngine.Object.FindObjectsOfType<Terrain>());
                    // Sorts by descending z, with x scaled down as a tie-breaker: at equal z,
                    // terrains at x 100 and x 0 get keys 0.001 and 0, so the one at x 100 comes
                    // first.
                    terrains.Sort(delegate (Terrain a, Terrain b) {
                        return (b.transform.position.z + b.transform.position.x * 0.00001f).CompareTo(a.transform.position.z + a.transform.position.x * 0.00001f);
                    });
                }

                Progress = 0;
                LastUpdateProgressTime = GetCurrentTime();

                if (terrains.Count > 0)
                {
                    // From here the bake size follows the first terrain's width rather than the
                    // grid manager's value; after sorting, that is the terrain with the largest z.
                    terrainSize = (int)terrains[0].terrainData.size.x;
                    BakeCamera.orthographicSize = terrainSize / 2;
                }

                // Each pass sweeps all terrains again with the same render target and the same
                // reused readback texture.
                for (int pass = 0; pass < passCount; pass++)
                {
                    PerformBake(terrains, terrainSize, srcRT, dstRT, ref texture, savePNGs, pass, passCount);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }

            // The readback texture shared by all terrains and passes is freed only here, after
            // every pass is done.
            UnityEngine.Object.DestroyImmediate(texture);

            BakeCamera.gameObject.TrySetActive(wasActive);

            foreach (var light in disabledLights)
            {
                light.enabled = true;
            }

            ShorelineBakeShaderMaterial.SetFloat(ShaderPropertyIDs.Range, originalRange);
            ShorelineBakeShaderMaterial.SetFloat(ShaderPropertyIDs.Blur, originalBlur);
        }

        /// <summary>
        /// Bakes every terrain once for this pass, then centres the camera on the terrain at the
        /// world origin. With no terrains it bakes a single default area and centres on half of
        /// terrainSize.
        /// </summary>
        private void PerformBake(List<Terrain> terrains, int terrainSize, RenderTexture srcRT, RenderTexture dstRT, ref Texture2D texture, bool savePNGs = false, int passIndex = 0, int passCount = 1)
        {
            // With passCount 3, only passIndex 2 is final; with passCount 1, pass 0 is both final
            // and single.
            bool isFinalPass = passIndex >= passCount - 1;
            bool isSinglePass = passCount <= 1;

            if (terrains.Count > 0)
            {
                // The main terrain is the one whose position is zero. If none is, main is null,
                // and neither the water-material case in BakeForTerrain nor the recentring below
                // can happen.
                Terrain main = terrains.Find(t => t.transform.position.IsZero());

                foreach (var t in terrains)
                {
                    BakeForTerrain(main, t, terrainSize, srcRT, dstRT, ref texture, savePNGs, passIndex, passCount, terrains.Count, isFinalPass, isSinglePass);
                }

                if (BakeCamera && main)
                {
                    BakeCamera.transform.position = new Vector3(main.transform.position.x + (main.terrainData.size.x / 2.0f), BakeCamera.transform.position.y, main.transform.position.z + (main.terrainData.size.z / 2.0f));
                }
            }
            else
            {
                BakeForTerrain(null, null, terrainSize, srcRT, dstRT, ref texture, savePNGs, passIndex, passCount, terrains.Count, isFinalPass, isSinglePass);
                if (BakeCamera)
                {
                    BakeCamera.transform.position = new Vector3(terrainSize / 2, BakeCamera.transform.position.y, terrainSize / 2);
                }
            }
        }

        /// <summary>
        /// Renders and reads back one terrain's area, or a default 1024-wide square when terrain is
        /// null. It does the work only when the terrain's section controller allows shoreline
        /// regeneration or when this call is the water-material case, and it writes the readback
        /// into the shared texture.
        /// </summary>
        void BakeForTerrain(Terrain mainTerrain, Terrain terrain, int terrainSize, RenderTexture srcRT, RenderTexture dstRT, ref Texture2D texture,
            bool savePNGs = false, int passIndex = 0, int passCount = 1, int terrainsCount = 1, bool isFinalPass = true, bool isSinglePass = true)
        {
            Vector3 terrainBounds = new Vector3(terrainSize, TerrainGridManager.MaxTerrainHeight, terrainSize);
            int resoultion = 1024;
            // The render target and texture are one pixel smaller than the resolution in use.
            int resolutionMinusOne = resoultion - 1;

            // Holds the terrain's own pixel error so it can be restored after rendering, since the
            // terrain is rendered at error 1 for the bake.
            float termRutionOriginalHeightMapPixelError = 1.0f;

            bool isWaterMaterialApplySequence = false;
            // Offset is the world x/z of the area's centre, where the camera is placed; without a
            // terrain it is the middle of the default bounds.
            Vector2 offset = new Vector2(terrainBounds.x / 2, terrainBounds.z / 2);

            if (terrain)
            {
                termRutionOriginalHeightMapPixelError = terrain.heightmapPixelError;
                terrain.heightmapPixelError = 1.0f;

                TerrainData terrainData = terrain.terrainData;
                terrainBounds = terrainData.size;
                resoultion = terrainData.heightmapResolution;
                resolutionMinusOne = resoultion - 1;

                offset.x = terrain.transform.position.x + terrainBounds.x / 2;
                offset.y = terrain.transform.position.z + terrainBounds.z / 2;

                // Only the origin terrain can feed the default water material, and only when
                // ApplyToDefaultWaterMaterial is set.
                if (mainTerrain == terrain)
                {
                    isWaterMaterialApplySequence = ApplyToDefaultWaterMaterial;
                }
            }
            else
            {
                // With no terrain at all, the default area counts as the water-material case
                // whenever a DefaultWaterMaterial is assigned.
                if (mainTerrain == null && terrain == null)
                {
                    if (DefaultWaterMaterial != null)
                    {
                        isWaterMaterialApplySequence = true;
                    }
                }
            }

            // Example: resolution 513, two terrains, one pass and SmoothCount 1 give 513·2·1 +
            // 513·2·1 = 2052.
            MaxProgress = resoultion * terrainsCount * passCount + resoultion * terrainsCount * SmoothCount;

            PCTerrainGridSectionController poa = null;
            if (terrain)
            {
                poa = terrain.GetComponent<PCTerrainGridSectionController>();
                if (poa)
                {
                    // As in Bake, ThisTerrain is re-resolved when it is missing or points at
                    // another object's terrain.
                    if (poa.ThisTerrain == null || poa.ThisTerrain.transform != poa.transform)
                    {
                        poa.ThisTerrain = poa.GetComponent<Terrain>();
                    }
                }
            }

            if ((poa && poa.AllowRegenerateWaterShorelineTexture) || isWaterMaterialApplySequence)
            {
                if (BakeCamera)
                {
                    BakeCamera.transform.position = new Vector3(offset.x, BakeCamera.transform.position.y, offset.y);
                }

                try
                {
                    if (!dstRT)
                    {
                        // A temporary ARGBHalf target one pixel smaller than the resolution is
                        // taken only when the caller passed none; dstRT is released after the
                        // readback below.
                        dstRT = RenderTexture.GetTemporary(resolutionMinusOne, resolutionMinusOne, 0, RenderTextureFormat.ARGBHalf);
                    }

                    // ReadPixels below copies from RenderTexture.active, so the target must be
                    // active before the render and the read.
                    RenderTexture.active = dstRT;

                    BakeCamera.targetTexture = dstRT;
                    BakeCamera.Render();

                    if (texture != null)
                    {
                        // The shared texture is rebuilt only when its size differs, so terrains of
                        // equal resolution reuse one allocation.
                        if (texture.width != resolutionMinusOne || texture.height != resolutionMinusOne)
                        {
                            UnityEngine.Object.DestroyImmediate(texture);
                            texture = null;
                        }
                    }

                    if (texture == null)
                    {
                        texture = new Texture2D(resolutionMinusOne, resolutionMinusOne, TextureFormat.RGBAHalf, false);
                    }

                    texture.ReadPixels(new Rect(0, 0, resolutionMinusOne, resolutionMinusOne), 0, 0, false);

                    Color current = Color.white;

                    Color[] pixels = texture.GetPixels();

                    int pixelIndex = 0;

                    // The loops run over the full resolution while the texture is one pixel
                    // smaller, so indices are clamped: with resolution 513 the texture is 512
                    // wide, and i = 512 maps to row 511.
                    for (int i = 0; i < resoultion; i++)
                    {
                        for (int j = 0; j < resoultion; j++)
                        {
                            // Row-major index: with resolution 513, i and j both 512 give 511 ·
                            // 512 + 511 = 262143, the last pixel.
                            pixelIndex = Math.Min(i, resolutionMinusOne - 1) * resolutionMinusOne + Math.Min(j, resolutionMinusOne - 1);
                            current = pixels[pixelIndex];
                            // Un-premultiplies colour by alpha: alpha 0.5 with red 0.25 gives red
                            // 0.5. An alpha of 0 leaves the colour as it is instead of dividing by
                            // zero.
                            float posseta = current.a > 0 ? (1.0f / current.a) : 1;

                            current.r *= posseta;
                            current.g *= posseta;
                            current.b *= posseta;
                            pixels[pixelIndex] = current;

                            if (!PNGWithAlpha)
                            {
                                pixels[pixelIndex].a = 1;
                            }
                        }

                        // Progress advances by one per row.
                        Progress += 1;

                        float currentTime = GetCurrentTime();
                        if (currentTime - LastUpdateProgressTime >= 30)
                        {
                            LastUpdateProgressTime = currentTime;
                        }
                    }

                    // The single & evaluates both bools. Pixels are written back to the texture
                    // only on the final pass of a PNG bake, and only when alpha has been forced to
                    // 1.
                    if (savePNGs & isFinalPass)
                    {
                        if (!PNGWithAlpha)
                        {
                            texture.SetPixels(pixels);
                            texture.Apply();
                        }
                    }

                    BakeCamera.targetTexture = null;
                    RenderTexture.ReleaseTemporary(dstRT);
                }
                catch (SystemException ex)
                {
                    Debug.LogError(ex);
                }

                if (terrain)
                {
                    terrain.heightmapPixelError = termRutionOriginalHeightMapPixelError;
                }
            }
        }

    }
}
