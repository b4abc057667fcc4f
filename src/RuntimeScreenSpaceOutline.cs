/*
 * Draws a screen-space outline around selected objects in the gizmo controller's main camera. It
 * does this by recording a command buffer that renders each selected object's mesh renderers into
 * a downsampled mask, tagging each object with its own hashed color, and then blits that mask onto
 * the camera target through a composite material. Selection is tracked per GameObject as a primary
 * flag plus a set of secondary owner ids, and an entry stays while either is set. Every add,
 * remove, replace or clear call re-records the buffer, while the setters push colors, width and
 * bias into the materials. Awake must run before OnEnable, which attaches the buffer to the camera
 * at renderOrder.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimPrecisionMove;

[DisallowMultipleComponent]
public class RuntimeScreenSpaceOutline : MonoBehaviour {
  [Header("References")]
  public RuntimeGizmoController gizmoController;

  [Header("Outline Settings")]
  [SerializeField] private Color outlineColor = new(1f, 0.5f, 0f, 1f);
  [SerializeField] private Color outlineColor2 = new(0f, 0.5f, 1f, 1f);
  [SerializeField, Range(1f, 10f)] private float outlinePixelWidth = 2f;
  [SerializeField, Range(0.000001f, 0.005f)] private float depthBias = 0.0001f;

  [Header("Performance Settings")]
  [SerializeField] private CameraEvent renderOrder = CameraEvent.AfterEverything;
  /// <summary>
  /// Divides both the mask resolution and the outline width; a 1920x1080 camera at 2 gives a
  /// 960x540 mask.
  /// </summary>
  [SerializeField, Range(1, 4)] private int downsample = 2;

  [Header("Shader References")]
  [SerializeField] private Shader maskShader;
  [SerializeField] private Shader outlineCompositeShader;

  private CommandBuffer _cmdBuffer;
  private Material _maskMaterial;
  private Material _compositeMaterial;
  /// <summary>
  /// Renderer lists are captured when an object is selected and are not re-queried on rebuild.
  /// </summary>
  private readonly Dictionary<GameObject, SelectedObjectRenderers> _selectedRenderers = [];

  private static readonly int ObjectIDProperty = Shader.PropertyToID("_ObjectID");
  private static readonly int MainTexProperty = Shader.PropertyToID("_MainTex");
  private static readonly int CutoffProperty = Shader.PropertyToID("_Cutoff");
  private static readonly int DepthBiasProperty = Shader.PropertyToID("_DepthBias");

  private static readonly int MaskTexID = Shader.PropertyToID("_SelectionMaskTex");
  private static readonly int OutlineColorID = Shader.PropertyToID("_OutlineColor");
  private static readonly int OutlineColor2ID = Shader.PropertyToID("_OutlineColor2");
  private static readonly int OutlineWidthID = Shader.PropertyToID("_OutlineWidth");

  public int SelectedObjectsCount => _selectedRenderers.Count;

  /// <summary>
  /// Selection state of one GameObject: the primary flag and any number of secondary owner ids,
  /// which are independent, plus its renderers.
  /// </summary>
  public class SelectedObjectRenderers {
    public bool isPrimary;
    public bool IsSecondary => secondaryOwners.Count > 0;
    public HashSet<long> secondaryOwners = [];
    public List<MeshRenderer> renderers;

    /// <summary>
    /// The secondaryID is only recorded for the secondary index; a primary entry starts with no
    /// owners.
    /// </summary>
    public SelectedObjectRenderers(Index index, long secondaryID, List<MeshRenderer> renderers) {
      isPrimary = index == Index.Primary;
      if (index == Index.Secondary) {
        AddSecondary(secondaryID);
      }

      this.renderers = renderers;
    }

    public void AddSecondary(long owner) => secondaryOwners.Add(owner);
    public void RemoveSecondary(long owner) => secondaryOwners.Remove(owner);
    public void ClearSecondary() => secondaryOwners.Clear();
  }

  /// <summary>
  /// Each material exists only if its shader is assigned; without both, RebuildCommandBuffer
  /// records nothing.
  /// </summary>
  internal void Awake() {
    if (maskShader != null) {
      _maskMaterial = new Material(maskShader);
    }

    if (outlineCompositeShader != null) {
      _compositeMaterial = new Material(outlineCompositeShader);
    }

    InitializeCommandBuffer();
    UpdateShaderProperties();
  }

  /// <summary>
  /// Releases any earlier buffer first so its native resources are not left behind when a new one
  /// replaces it.
  /// </summary>
  private void InitializeCommandBuffer() {
    if (_cmdBuffer != null) {
      _cmdBuffer.Release();
      _cmdBuffer = null;
    }

    _cmdBuffer = new CommandBuffer { name = "Screen Space Selection Outline Pass" };
  }

  /// <summary>
  /// OnDisable removes the buffer using the current renderOrder, so the event must match the one
  /// used here for removal to find it.
  /// </summary>
  internal void OnEnable() {
    if (gizmoController.mainCamera != null && _cmdBuffer != null) {
      gizmoController.mainCamera.AddCommandBuffer(renderOrder, _cmdBuffer);
    } else {
      RuntimeGizmoController.logger.LogError("Failed to add outline command buffer: no camera");
    }
  }

  internal void OnDisable() {
    if (gizmoController.mainCamera != null && _cmdBuffer != null) {
      gizmoController.mainCamera.RemoveCommandBuffer(renderOrder, _cmdBuffer);
    } else {
      RuntimeGizmoController.logger.LogError("Failed to remove outline command buffer: no camera");
    }
  }

  internal void OnDestroy() {
    if (_cmdBuffer != null) {
      _cmdBuffer.Release();
      _cmdBuffer = null;
    }

    if (_maskMaterial != null) {
      Destroy(_maskMaterial);
    }

    if (_compositeMaterial != null) {
      Destroy(_compositeMaterial);
    }
  }

  public void SetColor(Color color) {
    outlineColor = color;
    UpdateShaderProperties();
  }

  public void SetSecondaryColor(Color color) {
    outlineColor2 = color;
    UpdateShaderProperties();
  }

  public void SetWidth(float widthInPixels) {
    outlinePixelWidth = widthInPixels;
    UpdateShaderProperties();
  }

  public void SetDepthBias(float depthBias) {
    this.depthBias = depthBias;
    UpdateShaderProperties();
  }

  /// <summary>
  /// Width is divided by downsample because the composite samples the reduced mask; for example, 2
  /// pixels at downsample 2 becomes 1 mask texel. A missing composite material returns early, so
  /// the depth bias is skipped too.
  /// </summary>
  private void UpdateShaderProperties() {
    if (_compositeMaterial == null) {
      return;
    }

    _compositeMaterial.SetColor(OutlineColorID, outlineColor);
    _compositeMaterial.SetColor(OutlineColor2ID, outlineColor2);
    _compositeMaterial.SetFloat(OutlineWidthID, outlinePixelWidth / downsample);
    if (_maskMaterial == null) {
      return;
    }

    _maskMaterial.SetFloat(DepthBiasProperty, depthBias);
  }
  /// <summary>
  /// For an existing entry, this either promotes it to primary or adds the owner id. Re-adding a
  /// role it already has as primary causes no rebuild.
  /// </summary>
  public void OnObjectAdded(GameObject target, Index index, long secondaryId = 0) {
    if (target == null) {
      return;
    }

    if (_selectedRenderers.TryGetValue(target, out var entry)) {
      if (index == Index.Primary && !entry.isPrimary) {
        entry.isPrimary = true;
        RebuildCommandBuffer();
      } else if (index == Index.Secondary) {
        entry.AddSecondary(secondaryId);
        RebuildCommandBuffer();
      }

      return;
    }

    // Only active child renderers are collected; an object with none is not tracked at all.
    List<MeshRenderer> renderers = [];
    target.GetComponentsInChildren(false, renderers);
    if (renderers.Count <= 0) {
      return;
    }

    _selectedRenderers.Add(target, new SelectedObjectRenderers(index, secondaryId, renderers));
    RebuildCommandBuffer();
  }
  /// <summary>
  /// Only the requested role is removed. If the entry does not hold it, the method returns without
  /// rebuilding, and the entry itself is dropped once neither role remains.
  /// </summary>
  public void OnObjectRemoved(GameObject target, Index index, long secondaryId = 0) {
    if (target == null || !_selectedRenderers.TryGetValue(target, out var entry)) {
      return;
    }

    if (entry.isPrimary && index == Index.Primary) {
      entry.isPrimary = false;
    } else if (entry.IsSecondary && index == Index.Secondary) {
      entry.RemoveSecondary(secondaryId);
    } else {
      return;
    }

    if (entry.isPrimary || entry.IsSecondary) {
      RebuildCommandBuffer();
      return;
    }

    _selectedRenderers.Remove(target);
    RebuildCommandBuffer();
  }
  /// <summary>
  /// First strips this role from every entry, dropping those left with no role, and then grants the
  /// role to each object in the new set. For a secondary index, only the given owner id is
  /// affected, so other owners' selections survive.
  /// </summary>
  public void OnSelectionReplaced(IEnumerable<ISelectedObject> newSelection, Index index, long secondaryId = 0) {
    var toRemove = new List<GameObject>();
    foreach (var (go, entry) in _selectedRenderers) {
      if (index == Index.Primary) {
        entry.isPrimary = false;
      }

      if (index == Index.Secondary) {
        entry.RemoveSecondary(secondaryId);
      }

      if (!entry.isPrimary && !entry.IsSecondary) {
        toRemove.Add(go);
      }
    }

    foreach (var go in toRemove) {
      _selectedRenderers.Remove(go);
    }

    if (newSelection != null) {
      foreach (var obj in newSelection) {
        if (obj == null) continue;
        var go = obj.GetTransform()?.gameObject;
        if (go == null) continue;

        if (_selectedRenderers.TryGetValue(go, out var entry)) {
          if (index == Index.Primary) {
            entry.isPrimary = true;
          }

          if (index == Index.Secondary) {
            entry.AddSecondary(secondaryId);
          }
        } else {
          List<MeshRenderer> renderers = [];
          // Unlike OnObjectAdded, this also collects renderers on inactive children.
          go.GetComponentsInChildren(true, renderers);
          if (renderers.Count > 0) {
            _selectedRenderers.Add(go, new SelectedObjectRenderers(index, secondaryId, renderers));
          }
        }
      }
    }

    RebuildCommandBuffer();
  }
  /// <summary>
  /// With all set, every entry is dropped whatever the index or id.
  /// </summary>
  public void OnSelectionCleared(Index index, long secondaryId, bool all = false) {
    if (all) {
      _selectedRenderers.Clear();
    } else {
      var toRemove = new List<GameObject>();
      foreach (var (go, entry) in _selectedRenderers) {
        if (index == Index.Primary) {
          entry.isPrimary = false;
        }

        if (index == Index.Secondary) {
          entry.RemoveSecondary(secondaryId);
          // An id of 0 clears every secondary owner, not just owner 0.
          if (secondaryId == 0) {
            entry.ClearSecondary();
          }
        }

        if (!entry.isPrimary && !entry.IsSecondary) {
          toRemove.Add(go);
        }
      }

      foreach (var go in toRemove) {
        _selectedRenderers.Remove(go);
      }
    }

    RebuildCommandBuffer();
  }
  /// <summary>
  /// The buffer is cleared first so stale draws vanish even when nothing remains selected.
  /// </summary>
  private void RebuildCommandBuffer() {
    if (_cmdBuffer == null) {
      return;
    }

    _cmdBuffer.Clear();

    if (_maskMaterial == null || _compositeMaterial == null
                              || _selectedRenderers.Count == 0 || gizmoController.mainCamera == null) {
      return;
    }

    // The mask size comes from the camera size at rebuild time and stays fixed until the next
    // rebuild.
    var maskWidth = Mathf.Max(1, gizmoController.mainCamera.pixelWidth / downsample);
    var maskHeight = Mathf.Max(1, gizmoController.mainCamera.pixelHeight / downsample);

    // The mask has a 24-bit depth so that selected objects occlude each other, and point filtering
    // keeps neighboring id colors from blending.
    _cmdBuffer.GetTemporaryRT(MaskTexID, maskWidth, maskHeight, 24, FilterMode.Point, RenderTextureFormat.ARGB32,
        RenderTextureReadWrite.Linear);

    _cmdBuffer.SetRenderTarget(MaskTexID);
    _cmdBuffer.ClearRenderTarget(true, true, Color.clear);

    // Each rebuild assigns ids by dictionary iteration order, so an object's color can change
    // between rebuilds.
    int currentID = 1;

    foreach (var (go, entry) in _selectedRenderers) {
      // One color is used per object across all its renderers; alpha 0 marks primary and 1 marks
      // secondary-only.
      Color idColor = GetHashedColor(currentID, entry.isPrimary);
      for (var r = 0; r < entry.renderers.Count; r++) {
        var renderer = entry.renderers[r];
        // Destroyed, disabled or inactive renderers are skipped, but they stay in the list.
        if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) {
          continue;
        }

        // When there is no MeshFilter or shared mesh, the renderer is still drawn once as submesh
        // 0.
        var subMeshCount = 1;
        if (renderer.TryGetComponent<MeshFilter>(out var meshFilter) && meshFilter.sharedMesh != null) {
          subMeshCount = meshFilter.sharedMesh.subMeshCount;
        }

        _cmdBuffer.SetGlobalColor(ObjectIDProperty, idColor);

        var materials = renderer.sharedMaterials;

        // Each submesh passes its own material's main texture and cutoff to the mask shader. A
        // submesh without one falls back to white and 0.
        for (var subMeshIndex = 0; subMeshIndex < subMeshCount; subMeshIndex++) {
          Texture texture = Texture2D.whiteTexture;
          float cutoff = 0f;

          if (materials != null
              && subMeshIndex < materials.Length
              && materials[subMeshIndex] != null) {
            var mat = materials[subMeshIndex];
            if (mat.HasProperty(MainTexProperty)
                && mat.GetTexture(MainTexProperty) != null) {
              texture = mat.GetTexture(MainTexProperty);
            }

            if (mat.HasProperty(CutoffProperty)) {
              cutoff = mat.GetFloat(CutoffProperty);
            }
          }

          _cmdBuffer.SetGlobalTexture(MainTexProperty, texture);
          _cmdBuffer.SetGlobalFloat(CutoffProperty, cutoff);

          _cmdBuffer.DrawRenderer(renderer, _maskMaterial, subMeshIndex, shaderPass: 0);
        }
      }

      currentID++;
    }

    // After the mask pass, drawing returns to the camera target, and the mask is blitted through
    // the composite material onto it.
    _cmdBuffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);

    _cmdBuffer.Blit(MaskTexID, BuiltinRenderTextureType.CurrentActive, _compositeMaterial);

    // The temporary mask is released at the end of each execution of the buffer.
    _cmdBuffer.ReleaseTemporaryRT(MaskTexID);
  }

  /// <summary>
  /// Mixes the id with xor-shifts and wrapping multiplications so that neighboring ids get
  /// unrelated colors. The low 24 bits of the result become red, green and blue.
  /// </summary>
  private Color GetHashedColor(int id, bool isPrimary) {
    var hash = id;
    hash = ((hash >>> 16) ^ hash) * 0x7feb352d;
    hash = ((hash >>> 15) ^ hash) * unchecked((int)0x846ca68b);
    hash = (hash >>> 16) ^ hash;

    var r = ((hash >>> 16) & 0xFF) / 255f;
    var g = ((hash >>> 8) & 0xFF) / 255f;
    var b = (hash & 0xFF) / 255f;

    return new Color(r, g, b, isPrimary ? 0f : 1f);
  }

  /// <summary>
  /// Distinguishes the single primary selection from selections owned by secondary ids.
  /// </summary>
  public enum Index {
    Primary,
    Secondary
  }
}
