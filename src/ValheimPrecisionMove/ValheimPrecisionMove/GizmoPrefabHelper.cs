/*
 * Loads an asset bundle embedded in the assembly as a manifest resource, takes a named prefab from
 * it, and instantiates that prefab to hand back its RuntimeGizmoController. The constructor logs
 * load failures instead of throwing, so CreateFromPrefab checks the prefab and returns null when
 * loading failed. Dispose tears everything down: the spawned instance, the bundle and the resource
 * stream.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ValheimPrecisionMove
{
    public class GizmoPrefabHelper : IDisposable
    {
        private const string PREFAB_NAME = "PrecisionMove";
        private Stream stream;
        private AssetBundle assetBundle;
        private GameObject prefab;
        private GameObject instance;

        private RuntimeGizmoController gizmoController;

        public GizmoPrefabHelper()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                stream = assembly.GetManifestResourceStream("ValheimPrecisionMove.precisionmove");
                // The stream stays in a field and is only disposed in Dispose, after the bundle
                // has been unloaded.
                assetBundle = AssetBundle.LoadFromStream(stream);
                prefab = assetBundle.LoadAsset<GameObject>(PREFAB_NAME);

                if (prefab != null)
                {
                    PrecisionMove.logger.LogMessage("PrecisionMove prefab loaded");
                }
                else
                {
                    PrecisionMove.logger.LogError("Failed to load PrecisionMove prefab");
                }
            }
            catch (Exception ex)
            {
                PrecisionMove.logger.LogError("Failed to load prefab from assembly resources!\n" + ex.ToString());
            }
        }

        public RuntimeGizmoController CreateFromPrefab()
        {
            if (prefab == null)
            {
                PrecisionMove.logger.LogMessage("Gizmo prefab is null");
                return null;
            }

            var prefabInstance = UnityEngine.Object.Instantiate(prefab);
            prefabInstance.name = PREFAB_NAME;
            // Only the latest instance is tracked, so after repeated calls Dispose destroys just
            // the most recent one.
            instance = prefabInstance;
            gizmoController = prefabInstance.GetComponent<RuntimeGizmoController>();

            // Unity's bool conversion treats a missing component and a destroyed one alike as
            // false.
            if (!gizmoController)
            {
                PrecisionMove.logger.LogError("Failed to get RuntimeGizmoController from prefab");
                return null;
            }

            PrecisionMove.logger.LogMessage("Created gizmo from prefab");
            return gizmoController;
        }

        public void Dispose()
        {
            if (instance)
            {
                UnityEngine.Object.Destroy(instance);
            }

            if (assetBundle != null)
            {
                // Passing true also unloads assets loaded from the bundle, including the prefab.
                assetBundle.Unload(true);
            }

            stream?.Dispose();

            gizmoController = null;
            instance = null;
            prefab = null;
            assetBundle = null;
            stream = null;
        }
    }
}
