/*
 * Copies animated per-layer values between serialized Layer structs and the card-effects material,
 * and turns per-layer CardEffectTransform chains into UV origin and axis vectors for the shader.
 * On enable, Initialize takes the material from an Image, MeshRenderer or SpriteRenderer (cloned
 * in play mode). It then lists the animatable fields, using the static effect-type table filtered
 * by the _fieldsTurnedOn bitmasks, and builds one LayerTransformInfo per layer plus a base record.
 * When animation applies properties, every listed field is pushed from its Layer struct into the
 * material. Each Update recomposes transform matrices, using calc ids to skip unchanged layers,
 * and writes them to the shader. One reused FieldValue carries every value in transit.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class AnimateCardEffects : MonoBehaviour
{
    /// <summary>
    /// Each value is a bit position in a layer's _fieldsTurnedOn mask: IsFieldTurnedOn tests 1
    /// &lt;&lt; value, so Tilt = 4 tests bit 16. Renumbering changes what already-serialized masks
    /// turn on.
    /// </summary>
    public enum LayerField
    {
        Enabled = 0,
        TintColor = 1,
        LinearOffset = 2,
        LinearSpeed = 3,
        Tilt = 4,
        RotationSpeed = 5,
        Scale = 6,
        PosOffset = 7,
    }

    //--------

    // The array FieldsTurnedOn stores which fields from Layer below are getting animated.
    [SerializeField]
    private int[] _fieldsTurnedOn = new int[CardEffectsMaterial.NUM_LAYERS];

    [SerializeField]
    private int _etlScreenshotFrame;

    /// <summary>
    /// The eight Layer structs map to layer indices 0 to 7, so layer1 is index 0. They are reached
    /// only through the switch in GetOrSetFieldValue. Animation writes them,
    /// UpdateMaterialProperties copies them into the material, and CreateAnimatableFields seeds
    /// them from it.
    /// </summary>
    [SerializeField]
    private Layer layer1;
    [SerializeField]
    private Layer layer2;
    [SerializeField]
    private Layer layer3;
    [SerializeField]
    private Layer layer4;
    [SerializeField]
    private Layer layer5;
    [SerializeField]
    private Layer layer6;
    [SerializeField]
    private Layer layer7;
    [SerializeField]
    private Layer layer8;

    // Transforms exposed in editor.
    [SerializeField, AllowNull]
    private CardEffectTransform[] _layerTransforms = new CardEffectTransform[CardEffectsMaterial.NUM_LAYERS];

    //--------

    bool _isInitialized = false;

    /// <summary>
    /// Set in Awake. When it is null, CreateMaterial falls back to a MeshRenderer and then a
    /// SpriteRenderer, and the mask-material checks do nothing.
    /// </summary>
    Image _image;
    /// <summary>
    /// Every property read and write goes to this material. It is the shared original in edit mode
    /// and the clone in play mode, or the Image's materialForRendering once RefreshMaskMaterial has
    /// swapped it in.
    /// </summary>
    Material _material;
    /// <summary>
    /// Kept apart from _material because _material can be replaced by the Image's rendering
    /// material. Only this owned instance is ever destroyed.
    /// </summary>
    Material _materialClone;

    /// <summary>
    /// Limits LogError to one message per component instance, so a bad field does not log every
    /// frame.
    /// </summary>
    bool _wasErrorShown;
    /// <summary>
    /// Record for layer -1. Its texture size is the card size used by every matrix and UV
    /// calculation, and it has no shader ids of its own.
    /// </summary>
    LayerTransformInfo _baseLayerTransInfo;
    /// <summary>
    /// Starting value of _matrixCalcIdNext and the value it wraps back to. A pass that carries this
    /// id forces every layer to recompose.
    /// </summary>
    const int MATRIX_CALC_ID_ROLLOVER = 1;
    /// <summary>
    /// Set when infos are rebuilt or animation has applied new values. It makes
    /// UpdateLayerTransform re-read animated moving-texture fields from the Layer structs, and
    /// UpdateTransforms clears it after all layers.
    /// </summary>
    bool _movingTextureTransformsDirty;
    /// <summary>
    /// In play mode, once the material has been swapped to materialForRendering,
    /// IsMaterialOutOfDate stops comparing and reports up to date.
    /// </summary>
    bool _hasRefreshedMaskMaterial;

    static float? _forcedTime = null;

    /// <summary>
    /// Awake runs before OnEnable, so the Image is cached before CreateMaterial decides which
    /// component supplies the material.
    /// </summary>
    void Awake() {
        _image = GetComponent<Image>();
    }

    /// <summary>
    /// Update runs once right away so the layer transforms reach the material on enable instead of
    /// waiting for the next frame.
    /// </summary>
    void OnEnable() {
        Initialize();
        Update();
    }

    /// <summary>
    /// Only the play-mode clone is destroyed. In edit mode _material is the component's own
    /// material and is left alone.
    /// </summary>
    void OnDestroy() {
        ReleaseMaterial();
    }

    /// <summary>
    /// The order matters. CreateMaterial sets _material, which the other two steps read.
    /// CreateAnimatableFields fills _animatableFields, which CreateLayerTransformInfos searches
    /// through FindAnimatableField for moving-texture layers. _isInitialized is set last because
    /// Update and the callbacks do nothing before it.
    /// </summary>
    void Initialize() {
        CreateMaterial();
        CreateAnimatableFields();
        CreateLayerTransformInfos();

        _isInitialized = true;
    }

    /// <summary>
    /// Makes sure that the animating materials and all the layer effects settings use are the proper clones for the
    ///  current shiny titan card material style.
    /// </summary>
    void CreateMaterial() {
        // The components are looked up in priority order: a MeshRenderer only when there is no
        // Image, and a SpriteRenderer only when neither is present.
        var meshRenderer = _image == null ? GetComponent<MeshRenderer>() : null;
        var spriteRenderer = _image == null && meshRenderer == null ? GetComponent<SpriteRenderer>() : null;

        // The first available source wins: the Image's material, else the renderer's
        // sharedMaterial.
        var originalMaterial = _image.OrNull()?.material ?? meshRenderer.OrNull()?.sharedMaterial ?? spriteRenderer.OrNull()?.sharedMaterial;

        // Material comes from the card skin manager, which changes depending on the shiny titan setting.
        if (!Application.isPlaying) {
            // Outside play mode no copy is made, so property writes land on the material the
            // component already uses.
            _material = originalMaterial;
        }
        else {
            // During execution allow animation, so clone material.
            ReleaseMaterial();
            // Any earlier clone was destroyed just above, so reinitializing from Update replaces
            // the instance instead of piling them up. The clone is then assigned back to whichever
            // component is present.
            _materialClone = Instantiate(originalMaterial);
            _material = _materialClone;
            if (_image != null) _image.material = _material;
            if (meshRenderer != null) meshRenderer.material = _material;
            if (spriteRenderer != null) spriteRenderer.material = _material;
        }

        // The flag is reset so RefreshMaskMaterial compares the Image's rendering material against
        // the material just chosen.
        _hasRefreshedMaskMaterial = false;
        // This may swap _material for the Image's materialForRendering, so the field seeding and
        // transform setup that follow read and write that material.
        RefreshMaskMaterial();
    }

    /// <summary>
    /// Outside play mode, and in play mode before the first refresh, the result is true only when
    /// an Image exists and its materialForRendering is not _material. That happens when a material
    /// modifier such as a Mask supplies its own copy. Update reinitializes whenever this is true.
    /// </summary>
    bool IsMaterialOutOfDate() {
        if (Application.isPlaying && _hasRefreshedMaskMaterial) {
            return false;
        }

        return _image != null && _material != _image.materialForRendering;
    }

    /// <summary>
    /// After this, _material can be a material this class does not own. _materialClone still points
    /// at the clone, so ReleaseMaterial never destroys the rendering material.
    /// </summary>
    void RefreshMaskMaterial() {
        if (!IsMaterialOutOfDate()) {
            return;
        }

        // _image is non-null here, because IsMaterialOutOfDate returns false when there is no
        // Image.
        _material = _image.materialForRendering;

        _hasRefreshedMaskMaterial = true;
    }

    /// <summary>
    /// Nulling the field after Destroy makes repeated calls harmless, as happens when
    /// CreateMaterial and OnDestroy both run.
    /// </summary>
    void ReleaseMaterial() {
        if (_materialClone != null) {
            Destroy(_materialClone);
            _materialClone = null;
        }
    }

    /// <summary>
    /// Builds the list of (layer, field, shader property id) entries that animation drives. It then
    /// seeds each matching Layer member from the material. For example, a MovingTexture layer whose
    /// mask is 80 (bits 16 and 64) gets Tilt and Scale entries, because both appear in that type's
    /// table row.
    /// </summary>
    void CreateAnimatableFields() {
        // Clearing first makes the method safe to rerun when Update reinitializes after a material
        // change.
        _animatableFields.Clear();
        for (var layer = 0; layer < CardEffectsMaterial.NUM_LAYERS; ++layer) {
            // A null entry means the material's type value has no table row, so the layer gets no
            // fields. None has a row with no fields, which has the same effect.
            var effectTypeInfo = FindEffectTypeInfo(GetLayerEffectType(layer));
            if (effectTypeInfo == null) {
                continue;
            }
            foreach (var field in effectTypeInfo.fields) {
                if (IsFieldTurnedOn(layer, field.layerField)) {
                    // The property name is built from the table's suffix and the layer index
                    // offset by FIRST_LAYER_ID, which is the same naming GetLayerEffectType and
                    // the transform code use.
                    var animatableField = new AnimatableField(layer, field.layerField, Shader.PropertyToID(CardEffectsMaterial.ShaderPropName(layer + CardEffectsMaterial.FIRST_LAYER_ID, field.materialProp)));
                    _animatableFields.Add(animatableField);

                    // Get field value as Unity knows it.
                    _fieldValueReused.type = null;
                    // Clearing type and then getting sets type to match the Layer member: float
                    // for bool, Color for tint, Vector4 for vectors. GetMaterialProperty needs
                    // that type to choose the right getter.
                    GetFieldValue(_fieldValueReused, animatableField.layer, animatableField.layerField);

                    // Update the shader to the way Unity sees it. This is to initially set the variable in preparation for
                    //  moving control of the layer color from UI component to the shader. However, it seems that every time
                    //  we set a UI color (eg. background color, border color) the UI changes other image parameters. So we
                    //  may have to resume setting the shader values with an animation or by adding the tint color in the
                    //  shader (while before it was only in CardImageOverlay). Setting a shader value placeholder that we can
                    //  animate is fine - it will just have no effect until we animate it.
                    GetMaterialProperty(_fieldValueReused, animatableField.materialId);
                    // The material's value is written into the Layer struct, so serialized values
                    // start equal to the shader's. Vector2 and Vector3 members keep only their
                    // first components of the Vector4 read.
                    SetFieldValue(animatableField.layer, animatableField.layerField, _fieldValueReused);
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the transform records in three passes. First the base record and one record per
    /// layer. Then every transform present is initialised with one shared new id. Then leaf flags
    /// are set, which needs every record filled in first.
    /// </summary>
    void CreateLayerTransformInfos() {
        // This forces the next UpdateTransforms to re-read animated moving-texture values for the
        // new records.
        _movingTextureTransformsDirty = true;

        // The base uses layer -1 and no base of its own. CreateLayerTransformInfo asserts exactly
        // that pairing.
        _baseLayerTransInfo = CreateLayerTransformInfo(-1, null, null);

        for (var layer = 0; layer < CardEffectsMaterial.NUM_LAYERS; ++layer) {
            // The serialized array can be shorter than NUM_LAYERS, so missing entries give a layer
            // with no transform.
            var transform = layer < _layerTransforms.Length ? _layerTransforms[layer].OrNull() : null;
            _layerTransInfos[layer] = CreateLayerTransformInfo(layer, transform, _baseLayerTransInfo);
        }

        // Each rebuild hands one new id to every layer's transform, so all transforms initialised
        // in the same rebuild share it.
        var transformInitId = _cardEffectTransformInitIdNext;
        _cardEffectTransformInitIdNext += 1;
        foreach (var layerInfo in _layerTransInfos) {
            // Records for None layers return before transform is assigned, so the null check skips
            // them.
            layerInfo.transform?.Init(transformInitId);
        }

        foreach (var layerInfo in _layerTransInfos) {
            layerInfo.transform?.SetLeaf(CreateLayerTransformInfos_IsLeafTransform(layerInfo));
        }
    }

    /// <summary>
    /// Builds the record that describes how a layer's texture sits on the card: its shader ids,
    /// texture size, stretch flag and, for MovingTexture, a second set of moving values. A non-base
    /// layer with type None returns early with only effectType set.
    /// </summary>
    LayerTransformInfo CreateLayerTransformInfo(int layer, CardEffectTransform transform, LayerTransformInfo baseLayerTransInfo) {
        Log.Assert((layer >= 0) != (baseLayerTransInfo is null), LogGroups.Animation);

        var isBase = layer < 0;
        var layerTransInfo = new LayerTransformInfo();
        // For the base, layer -1 is still passed on, so its type is None unless the material has a
        // property under that index.
        layerTransInfo.effectType = GetLayerEffectType(layer);

        if (!isBase && layerTransInfo.effectType == CardEffectsMaterial.EffectType.None) {
            return layerTransInfo;
        }

        layerTransInfo.transform = transform;

        // The base gets -1 ids, and the checks below and elsewhere skip shader writes for -1.
        layerTransInfo.materialIdOrigin = isBase ? -1 : Shader.PropertyToID(CardEffectsMaterial.ShaderPropName(layer + CardEffectsMaterial.FIRST_LAYER_ID, CardEffectsMaterial.ShaderPropSuffix.TransUVOrigins));
        layerTransInfo.materialIdAxes = isBase ? -1 : Shader.PropertyToID(CardEffectsMaterial.ShaderPropName(layer + CardEffectsMaterial.FIRST_LAYER_ID, CardEffectsMaterial.ShaderPropSuffix.TransUVAxesLayer));

        // 0 means never composed, so UpdateLayerTransformComposedMatrix always recomposes this
        // layer on its next pass.
        layerTransInfo.transComposedCalcId = 0;

        // Zero out texture transform.
        if (layerTransInfo.materialIdOrigin != -1) {
            // The transform vectors are cleared until the first UpdateTransforms writes real
            // values.
            _material.SetVector(layerTransInfo.materialIdOrigin, Vector4.zero);
        }
        if (layerTransInfo.materialIdAxes != -1) {
            _material.SetVector(layerTransInfo.materialIdAxes, Vector4.zero);
        }

        // Size fallbacks chain: the base falls back to the default constants, and each layer falls
        // back to the base size.
        var baseWidth = isBase ? LayerTransformInfo.defaultWidth : baseLayerTransInfo.textureWidth;
        var baseHeight = isBase ? LayerTransformInfo.defaultHeight : baseLayerTransInfo.textureHeight;
        // For a moving texture layer, the layer transform is sized by the Mask texture. The
        // moving transform further down is sized by Tex.
        var textureId = layerTransInfo.effectType == CardEffectsMaterial.EffectType.MovingTexture ? CardEffectsMaterial.ShaderPropSuffix.Mask : CardEffectsMaterial.ShaderPropSuffix.Tex;
        var texture = _material.GetTexture(CardEffectsMaterial.ShaderPropName(layer + CardEffectsMaterial.FIRST_LAYER_ID, textureId));
        // Example: a layer with no texture bound takes the base size, and a base with none gets
        // defaultWidth by defaultHeight.
        layerTransInfo.textureWidth = texture != null ? texture.width : baseWidth;
        layerTransInfo.textureHeight = texture != null ? texture.height : baseHeight;

        // The base always counts as stretched. A layer is stretched when its Stretch float is
        // non-zero.
        layerTransInfo.stretchTexture = isBase || _material.GetFloat(CardEffectsMaterial.ShaderPropName(layer + CardEffectsMaterial.FIRST_LAYER_ID, CardEffectsMaterial.ShaderPropSuffix.Stretch)) != 0;
        if (layerTransInfo.stretchTexture && !isBase) {
            // The transform matrix already scales in the case of stretching.
            layerTransInfo.textureWidth = baseLayerTransInfo.textureWidth;
            layerTransInfo.textureHeight = baseLayerTransInfo.textureHeight;
        }

        // Moving texture layer.
        if (layerTransInfo.effectType == CardEffectsMaterial.EffectType.MovingTexture) {
            // A moving texture gets a second transform applied inside the layer's own transform.
            // It shares the layer's origin vector id (the layer writes xy, the moving part writes
            // zw) but has its own axes id.
            var movingInfo = new MovingTextureInfo();
            layerTransInfo.movingTextureInfo = movingInfo;

            movingInfo.layer = layer;
            movingInfo.materialIdOrigin = layerTransInfo.materialIdOrigin;
            // The base never gets a moving axes id, hence -1 for a negative layer.
            movingInfo.materialIdAxes = layer >= 0 ? Shader.PropertyToID(CardEffectsMaterial.ShaderPropName(layer + CardEffectsMaterial.FIRST_LAYER_ID, CardEffectsMaterial.ShaderPropSuffix.TransUVAxesMoving)) : -1;

            texture = _material.GetTexture(CardEffectsMaterial.ShaderPropName(layer + CardEffectsMaterial.FIRST_LAYER_ID, CardEffectsMaterial.ShaderPropSuffix.Tex));
            // The moving part is sized by the main texture, falling back to the base size when
            // none is bound.
            movingInfo.textureWidth = (texture != null) ? texture.width : baseWidth;
            movingInfo.textureHeight = (texture != null) ? texture.height : baseHeight;

            if (layerTransInfo.stretchTexture && !isBase) {
                // The transform matrix already scales in the case of stretching.
                movingInfo.textureWidth = baseLayerTransInfo.textureWidth;
                movingInfo.textureHeight = baseLayerTransInfo.textureHeight;
            }

            // Get field values as Unity knows them.
            movingInfo.linearOffset = _material.GetVector(CardEffectsMaterial.ShaderPropName(layer + CardEffectsMaterial.FIRST_LAYER_ID, CardEffectsMaterial.ShaderPropSuffix.LinearOffset));
            movingInfo.linearSpeed = _material.GetVector(CardEffectsMaterial.ShaderPropName(layer + CardEffectsMaterial.FIRST_LAYER_ID, CardEffectsMaterial.ShaderPropSuffix.LinearSpeed));
            movingInfo.tilt = _material.GetVector(CardEffectsMaterial.ShaderPropName(layer + CardEffectsMaterial.FIRST_LAYER_ID, CardEffectsMaterial.ShaderPropSuffix.Tilt));
            movingInfo.rotSpeed = _material.GetVector(CardEffectsMaterial.ShaderPropName(layer + CardEffectsMaterial.FIRST_LAYER_ID, CardEffectsMaterial.ShaderPropSuffix.RotationSpeed));
            movingInfo.scale = _material.GetVector(CardEffectsMaterial.ShaderPropName(layer + CardEffectsMaterial.FIRST_LAYER_ID, CardEffectsMaterial.ShaderPropSuffix.Scale));
            movingInfo.posOffset = _material.GetVector(CardEffectsMaterial.ShaderPropName(layer + CardEffectsMaterial.FIRST_LAYER_ID, CardEffectsMaterial.ShaderPropSuffix.PosOffset));
            // Each handle is null unless that field is turned on for this layer. Only these four
            // are re-read from the Layer structs later. Speeds keep the values read here.
            movingInfo.linearOffsetAnim = FindAnimatableField(layer, LayerField.LinearOffset);
            movingInfo.tiltAnim = FindAnimatableField(layer, LayerField.Tilt);
            movingInfo.scaleAnim = FindAnimatableField(layer, LayerField.Scale);
            movingInfo.posOffsetAnim = FindAnimatableField(layer, LayerField.PosOffset);

            // Any speed component that is not approximately zero makes the texture change with
            // time, so UpdateLayerTransform rebuilds it every pass. Example: linearSpeed (0, 0.5)
            // makes this true.
            movingInfo.hasSpeedProps = !Mathf.Approximately(movingInfo.linearSpeed.x, 0f) || !Mathf.Approximately(movingInfo.linearSpeed.y, 0f) || !Mathf.Approximately(movingInfo.rotSpeed.x, 0f) || !Mathf.Approximately(movingInfo.rotSpeed.y, 0f) || !Mathf.Approximately(movingInfo.rotSpeed.z, 0f);
            // Without speeds, the moving part is rebuilt only when animation applied new values or
            // the layer matrix changed.
            movingInfo.hasAnyAnimatingProps = movingInfo.linearOffsetAnim != null || movingInfo.tiltAnim != null || movingInfo.scaleAnim != null || movingInfo.posOffsetAnim != null;
        }

        return layerTransInfo;
    }

    /// <summary>
    /// A layer's transform is a leaf when no other layer's transform chain contains it. Layers
    /// without a transform are never leaves. Example: if layer 2's chain includes layer 1's
    /// transform, layer 1 is not a leaf. Leaves skip the centering offset in
    /// BuildLayerTransformMatrix and do not get the base card matrix appended.
    /// </summary>
    bool CreateLayerTransformInfos_IsLeafTransform(LayerTransformInfo layerInfo) {
        if (layerInfo.transform == null) {
            return false;
        }

        foreach (var layerInfo2 in _layerTransInfos) {
            if (layerInfo2 == layerInfo || layerInfo2.transform == null) {
                continue;
            }
            foreach (var transform2 in layerInfo2.transform.GetTransforms()) {
                if (transform2 == layerInfo.transform) {
                    // There is another layer with this transform in its hierarchy, so it's not a leaf node.
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Linear search over the static table that returns the first match. Returns null for a type
    /// with no row.
    /// </summary>
    public static EffectTypeInfo FindEffectTypeInfo(CardEffectsMaterial.EffectType type) {
        foreach (var info in _effectTypeInfos) {
            if (info.type == type) {
                return info;
            }
        }
        return null;
    }

    /// <summary>
    /// Unity calls this after animation has written serialized fields. It pushes every animatable
    /// field to the material, marks moving-texture values for re-reading, and recomputes transforms
    /// right away instead of waiting for Update.
    /// </summary>
    void OnDidApplyAnimationProperties() {
        if (!_isInitialized) {
            return;
        }

        UpdateMaterialProperties();
        _movingTextureTransformsDirty = true;
        UpdateTransforms();
    }

    /// <summary>
    /// A new parent can change the Image's rendering material and invalidates every cached
    /// world-space matrix. The material is refreshed first, so the clearing and re-push below reach
    /// the right material.
    /// </summary>
    void OnTransformParentChanged() {
        if (!_isInitialized) {
            return;
        }

        RefreshMaskMaterial();

        // Clear transform matrix composition cache because card parent has changed, so world space positions are invalid.
        if (_material == null) {
            return;
        }
        foreach (var layerInfo in _layerTransInfos) {
            // SetDirty forces each transform's local matrix to be rebuilt. A calc id of 0 forces
            // the layer to recompose, and the shader vectors are cleared until then.
            layerInfo.transform?.SetDirty();

            layerInfo.transComposedCalcId = 0;
            if (layerInfo.materialIdOrigin != -1) {
                _material.SetVector(layerInfo.materialIdOrigin, Vector4.zero);
            }
            if (layerInfo.materialIdAxes != -1) {
                _material.SetVector(layerInfo.materialIdAxes, Vector4.zero);
            }
        }

        // All fields are re-pushed, because _material may now be a different material that lacks
        // the animated values.
        OnDidApplyAnimationProperties();
    }

    /// <summary>
    /// Per frame: if the material changed, everything is rebuilt, including a new clone in play
    /// mode and Layer structs reseeded from it. Then transforms are updated. Changed matrices and
    /// time-driven moving textures are uploaded.
    /// </summary>
    void Update() {
        if (!_isInitialized) {
            return;
        }

        RefreshEditorMaterial();

        if (IsMaterialOutOfDate()) {
            Initialize();
        }

        UpdateTransforms();
    }

    /// <summary>
    /// One calc id covers the whole pass. When layers share a transform, the first layer rebuilds
    /// it and clears its dirty flag. The second layer still sees its MatrixCalcId newer than its
    /// own composed id and recomposes too.
    /// </summary>
    void UpdateTransforms() {
        EditorMarkAllTransformsDirty();

        var matrixCalcId = IncrMatrixCalcId();
        for (var layer = 0; layer < CardEffectsMaterial.NUM_LAYERS; ++layer) {
            UpdateLayerTransform(layer, matrixCalcId);
        }

        // The flag is cleared only after all layers, so every moving-texture layer sees it in the
        // same pass.
        _movingTextureTransformsDirty = false;
    }

    /// <summary>
    /// Writes one layer's UV transform to the material. The layer part goes into the origin
    /// vector's xy and the axes property. The moving-texture part, when present, goes into the
    /// origin's zw and its own axes property.
    /// </summary>
    void UpdateLayerTransform(int layer, int matrixCalcId) {
        var layerInfo = _layerTransInfos[layer];
        if (layerInfo is null) {
            return;
        }

        if (layerInfo.effectType == CardEffectsMaterial.EffectType.None) {
            return;
        }

        // Returns true only when the composed matrix was rebuilt, so unchanged layers skip the UV
        // math and material writes.
        var changed = UpdateLayerTransformComposedMatrix(layerInfo, matrixCalcId);

        if (changed) {
            // The UV transform is measured in layer-texture units against the card size, so a
            // texture smaller than the card covers a smaller share of the card per UV unit.
            var transUV = CalcTransformUV(layerInfo.transComposedMatrix, _baseLayerTransInfo.textureWidth, _baseLayerTransInfo.textureHeight, layerInfo.textureWidth, layerInfo.textureHeight);

            // Read-modify-write keeps zw, which belongs to the moving-texture part.
            var origin = _material.GetVector(layerInfo.materialIdOrigin);
            origin.x = transUV.origin.x;
            origin.y = transUV.origin.y;
            _material.SetVector(layerInfo.materialIdOrigin, origin);
            var axes = new Vector4(transUV.axisU.x, transUV.axisU.y, transUV.axisV.x, transUV.axisV.y);
            _material.SetVector(layerInfo.materialIdAxes, axes);
        }

        if (layerInfo.movingTextureInfo != null) {
            // Rebuild when the layer matrix changed, when animation set new values for fields this
            // layer animates, or on every pass when it has speeds.
            if (changed || (_movingTextureTransformsDirty && layerInfo.movingTextureInfo.hasAnyAnimatingProps) || layerInfo.movingTextureInfo.hasSpeedProps) {
                var movingInfo = layerInfo.movingTextureInfo;

                // Layer structs are re-read only after animation applied values. Otherwise the
                // cached values in movingInfo are reused.
                if (_movingTextureTransformsDirty) {
                    UpdateMovingTextureFields(movingInfo);
                }

                var movingMatrix = BuildMovingTextureMatrix(movingInfo, _baseLayerTransInfo.textureWidth, _baseLayerTransInfo.textureHeight);
                // Multiplying composed by moving applies the moving transform in the layer's own
                // space, so it follows the layer's position, rotation and scale.
                var movingTransUV = CalcTransformUV(layerInfo.transComposedMatrix * movingMatrix, _baseLayerTransInfo.textureWidth, _baseLayerTransInfo.textureHeight, movingInfo.textureWidth, movingInfo.textureHeight);

                // zw of the shared origin vector is written and the layer's xy is preserved.
                var origin = _material.GetVector(movingInfo.materialIdOrigin);
                origin.z = movingTransUV.origin.x;
                origin.w = movingTransUV.origin.y;
                _material.SetVector(movingInfo.materialIdOrigin, origin);
                var axes = new Vector4(movingTransUV.axisU.x, movingTransUV.axisU.y, movingTransUV.axisV.x, movingTransUV.axisV.y);
                _material.SetVector(movingInfo.materialIdAxes, axes);
            }
        }
    }

    /// <summary>
    /// Walks the transform chain from first to last, with composite = previous composite times
    /// local. Once one transform is dirty, it and every later one are recomposed. Local matrices
    /// are rebuilt only for dirty ones. Example: in chain A, B, C with only B dirty, A is
    /// untouched, B gets a new local and composite, and C keeps its local but gets a new composite.
    /// Returns whether the layer's matrix was rebuilt.
    /// </summary>
    bool UpdateLayerTransformComposedMatrix(LayerTransformInfo layerInfo, int matrixCalcId) {
        // Determine if this is a new matrix calc.
        var maxCalculatedLayerTransformCalcId = 0;
        if (layerInfo.transform != null) {
            // Update matrices for transform hierarchy.
            var anyTransformUpdated = false;
            CardEffectTransform prevTransform = null;
            foreach (var trans in layerInfo.transform.GetTransforms()) {
                if (anyTransformUpdated || trans.IsDirty()) {
                    if (trans.IsDirty()) {
                        trans.LocalMatrixCached = BuildLayerTransformMatrix(trans, _baseLayerTransInfo.textureWidth, _baseLayerTransInfo.textureHeight, trans.IsLeaf());
                    }

                    if (prevTransform != null) {
                        trans.CompositeMatrixCached = prevTransform.CompositeMatrixCached * trans.LocalMatrixCached;
                    }
                    else {
                        trans.CompositeMatrixCached = trans.LocalMatrixCached;
                    }
                    // Stamping the current pass id lets other layers sharing this transform see
                    // that it changed in this pass.
                    trans.MatrixCalcId = matrixCalcId;

                    trans.ClearDirty();

                    anyTransformUpdated = true;
                }
                // On a rollover pass every transform is restamped with the low id, so ids stamped
                // before the wrap cannot keep outranking later passes.
                if (matrixCalcId == MATRIX_CALC_ID_ROLLOVER) {
                    trans.MatrixCalcId = matrixCalcId;
                }
                // The highest id in the chain shows whether anything in it changed since this
                // layer last composed, including changes made earlier in this pass by another
                // layer.
                maxCalculatedLayerTransformCalcId = Math.Max(maxCalculatedLayerTransformCalcId, trans.MatrixCalcId);
                prevTransform = trans;
            }
        }

        // Check if no need to update, because they are no transform changes and it's not a new matrix calc.
        if (layerInfo.transComposedCalcId > 0 && maxCalculatedLayerTransformCalcId <= layerInfo.transComposedCalcId && matrixCalcId != MATRIX_CALC_ID_ROLLOVER) {
            // A skip needs all three conditions: the layer has composed before, nothing in its
            // chain is newer, and this is not a rollover pass. Example: composed at 7, chain max
            // 7, pass 9 gives a skip. A chain max of 9 gives a recompose.
            return false;
        }

        // Update matrices for layer.
        layerInfo.transComposedMatrix = layerInfo.transform != null ? layerInfo.transform.CompositeMatrixCached : Matrix4x4.identity;
        // Layers with no transform or a non-leaf transform get the base card matrix appended. With
        // leaf set and no transform, that matrix is just a translation by half the card. For a 972
        // by 1176 card that is (486, 588). A layer with no transform ends up with exactly that
        // translation.
        if (layerInfo.transform == null || !layerInfo.transform.IsLeaf()) {
            var baseCard = BuildLayerTransformMatrix(null, _baseLayerTransInfo.textureWidth, _baseLayerTransInfo.textureHeight, true);
            layerInfo.transComposedMatrix = layerInfo.transComposedMatrix * baseCard;
        }

        // Recording the pass id makes later passes skip this layer until its chain gets a newer
        // id.
        layerInfo.transComposedCalcId = matrixCalcId;

        return true;
    }

    /// <summary>
    /// Builds T(cardSize/2 + position*cardSize) * R * S * offsetToOrigin. Non-leaf transforms first
    /// shift by minus half the card, so scale and rotation pivot on the card centre. Leaves omit
    /// that shift. Position is in card fractions: x = 0.25 on a 972-wide card moves 243 units.
    /// Rotation comes from Euler angles in degrees, and z scale is fixed at 1.
    /// </summary>
    static Matrix4x4 BuildLayerTransformMatrix(CardEffectTransform transform, int cardWidth, int cardHeight, bool leafTrans) {
        var cardSize = new Vector3(cardWidth, cardHeight, 0f);

        var position = transform != null ? transform.GetPosition() : Vector3.zero;
        var rot = transform != null ? Quaternion.Euler(transform.GetRotation()) : Quaternion.identity;
        var scale = transform != null ? transform.GetScale() : Vector3.one;

        // Transform about upper left corner due to (0,0) corresponding to upper left in Unity UV.
        var offsetToOrigin = leafTrans ? Matrix4x4.identity : Matrix4x4.Translate(cardSize * (-0.5f));

        // Force scale to non-zero because the math fails otherwise.
        var scaleNonZero = new Vector3(ForceValidScale(scale.x), ForceValidScale(scale.y), 1f);
        var scaling = Matrix4x4.Scale(scaleNonZero);

        // Rotation
        var rotation = Matrix4x4.Rotate(rot);

        // Move back to the center.
        var posOffset = cardSize * 0.5f;

        // Set position in world units.
        var translation2 = new Vector3(position.x * cardSize.x, position.y * cardSize.y);

        // Matrices apply right to left: centering offset, then scale, then rotation, then
        // translation.
        var c = Matrix4x4.Translate(posOffset + translation2) * rotation * (scaling * offsetToOrigin);
        return c;
    }

    /// <summary>
    /// Builds the texture's own motion in card units. time is Time.time * 0.05, so with linearSpeed
    /// (0, 1) at Time.time 20 the scroll offset grows by 1 in y, which is one full card height.
    /// Rotation angles are tilt plus rotSpeed times the same scaled time.
    /// </summary>
    static Matrix4x4 BuildMovingTextureMatrix(MovingTextureInfo movingInfo, int cardWidth, int cardHeight) {
        var cardSize = new Vector3(cardWidth, cardHeight, 0f);

        var time = GetCurrentTime() * 0.05f;

        // Linear transform
        var linearOffset = movingInfo.linearOffset + movingInfo.linearSpeed * time;
        linearOffset = new Vector3(linearOffset.x * cardSize.x, linearOffset.y * cardSize.y);
        var translation4 = Matrix4x4.Translate(linearOffset);

        // Scaling
        var scaleNonZero = new Vector3(ForceValidScale(movingInfo.scale.x), ForceValidScale(movingInfo.scale.y), 1f);
        var scaling = Matrix4x4.Scale(scaleNonZero);

        // Rotation
        var rot = Quaternion.Euler(movingInfo.tilt + movingInfo.rotSpeed * time);
        var rotation = Matrix4x4.Rotate(rot);

        // Position offset, converted to world units.
        var translationPos = new Vector3(movingInfo.posOffset.x * cardSize.x, movingInfo.posOffset.y * cardSize.y);
        var posTranslation = Matrix4x4.Translate(translationPos);

        // Applied right to left: scroll translation first, then scale, then rotation, then the
        // position offset.
        var c = posTranslation * rotation * (scaling * translation4);
        return c;
    }

    /// <summary>
    /// Converts a card-space matrix into UV terms. Three card corners, (0,0), (w,0) and (0,h), are
    /// each projected along +z onto the plane the matrix places the texture in. The hit points are
    /// expressed in that plane's unscaled axes, centred on the texture and divided by the texture
    /// size. Example: card and texture both 100 by 100 and a matrix that only translates by (50,
    /// 50) give origin (0,0), axisU (1,0) and axisV (0,1).
    /// </summary>
    static TransformUV CalcTransformUV(Matrix4x4 matrix, int cardWidth, int cardHeight, int textureWidth, int textureHeight) {
        var cardSize = new Vector3(cardWidth, cardHeight, 0f);

        var textureSize = new Vector3(textureWidth, textureHeight, 0f);

        // Column 3 is the translation, which is where the texture centre lands. Columns 0 to 2 are
        // the transformed axes, with the scale included.
        var pos = (Vector3)matrix.GetColumn(3);

        // Origin (0,0) translates to pos in screen space. But we pass UV space to the shader.
        // Shoot a ray in the direction of the pos and see where the ray intersects the plane that the image lies in (the screen).
        // The result determines the UV of the bottom corner of the image.
        // Go through every combination of corners to get all three UV basis vectors.
        var planeNormal = (Vector3)matrix.GetColumn(2);
        var axisX = (Vector3)matrix.GetColumn(0);
        var axisY = (Vector3)matrix.GetColumn(1);
        var magAxisX = axisX.magnitude;
        // Normalising and passing the magnitudes lets CalcTransformUV_CalcUV divide by each axis
        // length again, which undoes the scale. ForceValidScale keeps these magnitudes non-zero.
        axisX /= magAxisX;
        var magAxisY = axisY.magnitude;
        axisY /= magAxisY;
        var lineDir = new Vector3(0f, 0f, 1f);
        var dotLinePlane = Vector3.Dot(planeNormal, lineDir);
        // Make sure that the dot product is not 0 for simplicity, needed for the distance calculation.
        dotLinePlane = Mathf.Abs(dotLinePlane) < 0.01f ? 0.01f : dotLinePlane;
        // These calculations shoot a line from the card space plane to the screen. We want to find the window axes orientation and location in terms of the texture UV space for the bottom left corner, bottom right, and top left of the plane. This gives a transform that can be used in the shader.
        var uv00 = CalcTransformUV_CalcUV(pos, planeNormal, magAxisX, axisX, magAxisY, axisY, new Vector3(0f, 0f, 0f), lineDir, dotLinePlane, textureSize);
        var uv10 = CalcTransformUV_CalcUV(pos, planeNormal, magAxisX, axisX, magAxisY, axisY, new Vector3(cardSize.x, 0f, 0f), lineDir, dotLinePlane, textureSize);
        var uv01 = CalcTransformUV_CalcUV(pos, planeNormal, magAxisX, axisX, magAxisY, axisY, new Vector3(0f, cardSize.y, 0f), lineDir, dotLinePlane, textureSize);

        // Axes are differences from the origin, so the shader can rebuild any UV as origin +
        // u*axisU + v*axisV.
        return new TransformUV(uv00, uv10 - uv00, uv01 - uv00);
    }

    /// <summary>
    /// Line-plane intersection: distance = ((planePt - linePt)·n) / (dir·n) gives where the line
    /// from a card corner meets the plane. The hit point is taken relative to the plane origin,
    /// divided along each axis by that axis length, shifted by half the texture size, and divided
    /// by the texture size, so the texture's edges land at 0 and 1.
    /// </summary>
    static Vector2 CalcTransformUV_CalcUV(Vector3 planePt, Vector3 planeNormal, float magAxisX, Vector3 axisX, float magAxisY, Vector3 axisY, Vector3 linePt, Vector3 lineDir, float dotLinePlane, Vector2 textureSize) {
        var distance = Vector3.Dot(planePt - linePt, planeNormal) / dotLinePlane;
        var point = linePt + lineDir * distance - planePt;
        var pointXY = new Vector2(Vector3.Dot(point, axisX) / magAxisX, Vector3.Dot(point, axisY) / magAxisY);
        pointXY += textureSize * .5f;
        return new Vector2(pointXY.x / textureSize.x, pointXY.y / textureSize.y);
    }

    /// <summary>
    /// Re-reads the four animatable moving values from the Layer structs. Each handle is null
    /// unless its field is turned on, and the rest keep their cached values. vectorValue is a
    /// Vector4 that narrows on assignment to the Vector2 and Vector3 members. Speeds are never
    /// refreshed here.
    /// </summary>
    void UpdateMovingTextureFields(MovingTextureInfo movingInfo) {
        if (movingInfo.linearOffsetAnim != null) {
            _fieldValueReused.type = null;
            GetFieldValue(_fieldValueReused, movingInfo.linearOffsetAnim.layer, movingInfo.linearOffsetAnim.layerField);
            movingInfo.linearOffset = _fieldValueReused.vectorValue;
        }
        if (movingInfo.tiltAnim != null) {
            _fieldValueReused.type = null;
            GetFieldValue(_fieldValueReused, movingInfo.tiltAnim.layer, movingInfo.tiltAnim.layerField);
            movingInfo.tilt = _fieldValueReused.vectorValue;
        }
        if (movingInfo.scaleAnim != null) {
            _fieldValueReused.type = null;
            GetFieldValue(_fieldValueReused, movingInfo.scaleAnim.layer, movingInfo.scaleAnim.layerField);
            movingInfo.scale = _fieldValueReused.vectorValue;
        }
        if (movingInfo.posOffsetAnim != null) {
            _fieldValueReused.type = null;
            GetFieldValue(_fieldValueReused, movingInfo.posOffsetAnim.layer, movingInfo.posOffsetAnim.layerField);
            movingInfo.posOffset = _fieldValueReused.vectorValue;
        }
    }

    /// <summary>
    /// Called from OnDidApplyAnimationProperties() to update all animated material properties.
    /// </summary>
    void UpdateMaterialProperties() {
        foreach (var animatableField in _animatableFields) {
            try {
                // Get field value from Unity.
                _fieldValueReused.type = null;
                GetFieldValue(_fieldValueReused, animatableField.layer, animatableField.layerField);
                // Update material with field value.
                SetMaterialProperty(animatableField.materialId, _fieldValueReused);
            }
            catch (Exception ex) {
                // Exception were occurring for users but are not reproducible, so the error is getting logged out and isnt failing quietly.
                var cardName = transform?.parent?.name ?? "<card name unknown>";
                var prefix = animatableField is null ? "[animatableField is null] " : string.Empty;
                // The layer is logged 1-based to match the layer1 to layer8 names, and -1 when the
                // entry is missing.
                var layer = animatableField != null ? animatableField.layer + 1 : -1;
                var layerField = animatableField?.layerField.ToString();
                Log.Error(LogGroups.Animation, $"AnimateCardEffects error: {cardName} {prefix}layer: {layer}, field: {animatableField.layerField}\n{ex.ToString()}");
            }
        }
    }

    /// <summary>
    /// Out-of-range layers, including negative ones or an index past a shorter serialized array,
    /// count as off. Example: a mask of 5 turns on Enabled (bit 1) and LinearOffset (bit 4).
    /// </summary>
    public bool IsFieldTurnedOn(int layer, LayerField layerField) {
        if (layer < 0 || layer >= _fieldsTurnedOn.Length) {
            return false;
        }
        return (_fieldsTurnedOn[layer] & (1 << (int)layerField)) != 0;
    }

    /// <summary>
    /// Fills valueResult with the Layer member's current value and sets its type, which later
    /// material calls depend on.
    /// </summary>
    void GetFieldValue(FieldValue valueResult, int layer, LayerField layerField) {
        GetOrSetFieldValue(valueResult, false, layer, layerField);
    }

    // Set field value from game/Unity, will be handed off to shader.
    void SetFieldValue(int layer, LayerField layerField, FieldValue valueNew) {
        // Both directions share one switch, so the mapping of layer index and LayerField to struct
        // member is defined once.
        GetOrSetFieldValue(valueNew, true, layer, layerField);
    }

    /// <summary>
    /// Layer index 0 to 7 selects layer1 to layer8, and LayerField selects the member. Each case
    /// assigns the helper's result back to the struct field. On a get, the helper returns the
    /// current value, so the assignment changes nothing. An unknown layer or field logs once and
    /// leaves fieldValue untouched, so a get leaves its type null.
    /// </summary>
    void GetOrSetFieldValue(FieldValue fieldValue, bool set, int layer, LayerField layerField) {
        switch (layer) {
            // The cases for the other indices repeat this pattern exactly. Adding a LayerField
            // means adding a case under every layer index.
            case 0:
                switch (layerField) {
                    case LayerField.Enabled:
                        layer1.enabled = GetOrSetFieldValue(fieldValue, set, layer1.enabled);
                        break;
                    case LayerField.TintColor:
                        layer1.tintColor = GetOrSetFieldValue(fieldValue, set, layer1.tintColor);
                        break;
                    case LayerField.LinearOffset:
                        layer1.linearOffset = GetOrSetFieldValue(fieldValue, set, layer1.linearOffset);
                        break;
                    case LayerField.LinearSpeed:
                        layer1.linearSpeed = GetOrSetFieldValue(fieldValue, set, layer1.linearSpeed);
                        break;
                    case LayerField.Tilt:
                        layer1.tilt = GetOrSetFieldValue(fieldValue, set, layer1.tilt);
                        break;
                    case LayerField.RotationSpeed:
                        layer1.rotationSpeed = GetOrSetFieldValue(fieldValue, set, layer1.rotationSpeed);
                        break;
                    case LayerField.Scale:
                        layer1.scale = GetOrSetFieldValue(fieldValue, set, layer1.scale);
                        break;
                    case LayerField.PosOffset:
                        layer1.posOffset = GetOrSetFieldValue(fieldValue, set, layer1.posOffset);
                        break;
                    default:
                        LogError(string.Format("AnimateCardEffects.GetOrSetFieldValue: Unknown field type: {0}", layerField));
                        break;
                }
                break;
            case 1:
                switch (layerField) {
                    case LayerField.Enabled:
                        layer2.enabled = GetOrSetFieldValue(fieldValue, set, layer2.enabled);
                        break;
                    case LayerField.TintColor:
                        layer2.tintColor = GetOrSetFieldValue(fieldValue, set, layer2.tintColor);
                        break;
                    case LayerField.LinearOffset:
                        layer2.linearOffset = GetOrSetFieldValue(fieldValue, set, layer2.linearOffset);
                        break;
                    case LayerField.LinearSpeed:
                        layer2.linearSpeed = GetOrSetFieldValue(fieldValue, set, layer2.linearSpeed);
                        break;
                    case LayerField.Tilt:
                        layer2.tilt = GetOrSetFieldValue(fieldValue, set, layer2.tilt);
                        break;
                    case LayerField.RotationSpeed:
                        layer2.rotationSpeed = GetOrSetFieldValue(fieldValue, set, layer2.rotationSpeed);
                        break;
                    case LayerField.Scale:
                        layer2.scale = GetOrSetFieldValue(fieldValue, set, layer2.scale);
                        break;
                    case LayerField.PosOffset:
                        layer2.posOffset = GetOrSetFieldValue(fieldValue, set, layer2.posOffset);
                        break;
                    default:
                        LogError(string.Format("AnimateCardEffects.GetOrSetFieldValue: Unknown field type: {0}", layerField));
                        break;
                }
                break;
            case 2:
                switch (layerField) {
                    case LayerField.Enabled:
                        layer3.enabled = GetOrSetFieldValue(fieldValue, set, layer3.enabled);
                        break;
                    case LayerField.TintColor:
                        layer3.tintColor = GetOrSetFieldValue(fieldValue, set, layer3.tintColor);
                        break;
                    case LayerField.LinearOffset:
                        layer3.linearOffset = GetOrSetFieldValue(fieldValue, set, layer3.linearOffset);
                        break;
                    case LayerField.LinearSpeed:
                        layer3.linearSpeed = GetOrSetFieldValue(fieldValue, set, layer3.linearSpeed);
                        break;
                    case LayerField.Tilt:
                        layer3.tilt = GetOrSetFieldValue(fieldValue, set, layer3.tilt);
                        break;
                    case LayerField.RotationSpeed:
                        layer3.rotationSpeed = GetOrSetFieldValue(fieldValue, set, layer3.rotationSpeed);
                        break;
                    case LayerField.Scale:
                        layer3.scale = GetOrSetFieldValue(fieldValue, set, layer3.scale);
                        break;
                    case LayerField.PosOffset:
                        layer3.posOffset = GetOrSetFieldValue(fieldValue, set, layer3.posOffset);
                        break;
                    default:
                        LogError(string.Format("AnimateCardEffects.GetOrSetFieldValue: Unknown field type: {0}", layerField));
                        break;
                }
                break;
            case 3:
                switch (layerField) {
                    case LayerField.Enabled:
                        layer4.enabled = GetOrSetFieldValue(fieldValue, set, layer4.enabled);
                        break;
                    case LayerField.TintColor:
                        layer4.tintColor = GetOrSetFieldValue(fieldValue, set, layer4.tintColor);
                        break;
                    case LayerField.LinearOffset:
                        layer4.linearOffset = GetOrSetFieldValue(fieldValue, set, layer4.linearOffset);
                        break;
                    case LayerField.LinearSpeed:
                        layer4.linearSpeed = GetOrSetFieldValue(fieldValue, set, layer4.linearSpeed);
                        break;
                    case LayerField.Tilt:
                        layer4.tilt = GetOrSetFieldValue(fieldValue, set, layer4.tilt);
                        break;
                    case LayerField.RotationSpeed:
                        layer4.rotationSpeed = GetOrSetFieldValue(fieldValue, set, layer4.rotationSpeed);
                        break;
                    case LayerField.Scale:
                        layer4.scale = GetOrSetFieldValue(fieldValue, set, layer4.scale);
                        break;
                    case LayerField.PosOffset:
                        layer4.posOffset = GetOrSetFieldValue(fieldValue, set, layer4.posOffset);
                        break;
                    default:
                        LogError(string.Format("AnimateCardEffects.GetOrSetFieldValue: Unknown field type: {0}", layerField));
                        break;
                }
                break;
            case 4:
                switch (layerField) {
                    case LayerField.Enabled:
                        layer5.enabled = GetOrSetFieldValue(fieldValue, set, layer5.enabled);
                        break;
                    case LayerField.TintColor:
                        layer5.tintColor = GetOrSetFieldValue(fieldValue, set, layer5.tintColor);
                        break;
                    case LayerField.LinearOffset:
                        layer5.linearOffset = GetOrSetFieldValue(fieldValue, set, layer5.linearOffset);
                        break;
                    case LayerField.LinearSpeed:
                        layer5.linearSpeed = GetOrSetFieldValue(fieldValue, set, layer5.linearSpeed);
                        break;
                    case LayerField.Tilt:
                        layer5.tilt = GetOrSetFieldValue(fieldValue, set, layer5.tilt);
                        break;
                    case LayerField.RotationSpeed:
                        layer5.rotationSpeed = GetOrSetFieldValue(fieldValue, set, layer5.rotationSpeed);
                        break;
                    case LayerField.Scale:
                        layer5.scale = GetOrSetFieldValue(fieldValue, set, layer5.scale);
                        break;
                    case LayerField.PosOffset:
                        layer5.posOffset = GetOrSetFieldValue(fieldValue, set, layer5.posOffset);
                        break;
                    default:
                        LogError(string.Format("AnimateCardEffects.GetOrSetFieldValue: Unknown field type: {0}", layerField));
                        break;
                }
                break;
            case 5:
                switch (layerField) {
                    case LayerField.Enabled:
                        layer6.enabled = GetOrSetFieldValue(fieldValue, set, layer6.enabled);
                        break;
                    case LayerField.TintColor:
                        layer6.tintColor = GetOrSetFieldValue(fieldValue, set, layer6.tintColor);
                        break;
                    case LayerField.LinearOffset:
                        layer6.linearOffset = GetOrSetFieldValue(fieldValue, set, layer6.linearOffset);
                        break;
                    case LayerField.LinearSpeed:
                        layer6.linearSpeed = GetOrSetFieldValue(fieldValue, set, layer6.linearSpeed);
                        break;
                    case LayerField.Tilt:
                        layer6.tilt = GetOrSetFieldValue(fieldValue, set, layer6.tilt);
                        break;
                    case LayerField.RotationSpeed:
                        layer6.rotationSpeed = GetOrSetFieldValue(fieldValue, set, layer6.rotationSpeed);
                        break;
                    case LayerField.Scale:
                        layer6.scale = GetOrSetFieldValue(fieldValue, set, layer6.scale);
                        break;
                    case LayerField.PosOffset:
                        layer6.posOffset = GetOrSetFieldValue(fieldValue, set, layer6.posOffset);
                        break;
                    default:
                        LogError(string.Format("AnimateCardEffects.GetOrSetFieldValue: Unknown field type: {0}", layerField));
                        break;
                }
                break;
            case 6:
                switch (layerField) {
                    case LayerField.Enabled:
                        layer7.enabled = GetOrSetFieldValue(fieldValue, set, layer7.enabled);
                        break;
                    case LayerField.TintColor:
                        layer7.tintColor = GetOrSetFieldValue(fieldValue, set, layer7.tintColor);
                        break;
                    case LayerField.LinearOffset:
                        layer7.linearOffset = GetOrSetFieldValue(fieldValue, set, layer7.linearOffset);
                        break;
                    case LayerField.LinearSpeed:
                        layer7.linearSpeed = GetOrSetFieldValue(fieldValue, set, layer7.linearSpeed);
                        break;
                    case LayerField.Tilt:
                        layer7.tilt = GetOrSetFieldValue(fieldValue, set, layer7.tilt);
                        break;
                    case LayerField.RotationSpeed:
                        layer7.rotationSpeed = GetOrSetFieldValue(fieldValue, set, layer7.rotationSpeed);
                        break;
                    case LayerField.Scale:
                        layer7.scale = GetOrSetFieldValue(fieldValue, set, layer7.scale);
                        break;
                    case LayerField.PosOffset:
                        layer7.posOffset = GetOrSetFieldValue(fieldValue, set, layer7.posOffset);
                        break;
                    default:
                        LogError(string.Format("AnimateCardEffects.GetOrSetFieldValue: Unknown field type: {0}", layerField));
                        break;
                }
                break;
            case 7:
                switch (layerField) {
                    case LayerField.Enabled:
                        layer8.enabled = GetOrSetFieldValue(fieldValue, set, layer8.enabled);
                        break;
                    case LayerField.TintColor:
                        layer8.tintColor = GetOrSetFieldValue(fieldValue, set, layer8.tintColor);
                        break;
                    case LayerField.LinearOffset:
                        layer8.linearOffset = GetOrSetFieldValue(fieldValue, set, layer8.linearOffset);
                        break;
                    case LayerField.LinearSpeed:
                        layer8.linearSpeed = GetOrSetFieldValue(fieldValue, set, layer8.linearSpeed);
                        break;
                    case LayerField.Tilt:
                        layer8.tilt = GetOrSetFieldValue(fieldValue, set, layer8.tilt);
                        break;
                    case LayerField.RotationSpeed:
                        layer8.rotationSpeed = GetOrSetFieldValue(fieldValue, set, layer8.rotationSpeed);
                        break;
                    case LayerField.Scale:
                        layer8.scale = GetOrSetFieldValue(fieldValue, set, layer8.scale);
                        break;
                    case LayerField.PosOffset:
                        layer8.posOffset = GetOrSetFieldValue(fieldValue, set, layer8.posOffset);
                        break;
                    default:
                        LogError(string.Format("AnimateCardEffects.GetOrSetFieldValue: Unknown field type: {0}", layerField));
                        break;
                }
                break;
            // Indices beyond 7 land here. The message names GetFieldValue even when setting.
            default:
                LogError(string.Format("AnimateCardEffects.GetFieldValue: Unknown layer: {0}", layer));
                break;
        }
    }

    /// <summary>
    /// Booleans travel as float 0 or 1 because the shader property is a float. On set, any non-zero
    /// float counts as true, so 0.5 turns the layer on. A wrong type is logged but floatValue is
    /// still used.
    /// </summary>
    bool GetOrSetFieldValue(FieldValue fieldValueNew, bool set, bool fieldValueCur) {
        if (set) {
            if (fieldValueNew.type != typeof(float)) {
                LogError(string.Format("AnimateCardEffects set field value: Unexpected field type: expected [{0}], got [{1}]", typeof(float), fieldValueNew.type));
            }
            // Use 0 or 1 as boolean value.
            return fieldValueNew.floatValue != 0f;
        }

        fieldValueNew.type = typeof(float);
        fieldValueNew.floatValue = fieldValueCur ? 1f : 0f;
        return fieldValueCur;
    }

    /// <summary>
    /// On set, colorValue is returned even when the type check fails. The failure is only logged
    /// once.
    /// </summary>
    Color GetOrSetFieldValue(FieldValue fieldValueNew, bool set, Color fieldValueCur) {
        if (set) {
            if (fieldValueNew.type != typeof(Color)) {
                LogError(string.Format("AnimateCardEffects set field value: Unexpected field type: expected [{0}], got [{1}]", typeof(Color), fieldValueNew.type));
            }
            return fieldValueNew.colorValue;
        }

        fieldValueNew.type = typeof(Color);
        fieldValueNew.colorValue = fieldValueCur;
        return fieldValueCur;
    }

    /// <summary>
    /// The value is widened with zeros and sent through the Vector4 overload. The Vector4 result
    /// narrows back on return. Setting (1, 2, 3, 4) stores (1, 2).
    /// </summary>
    Vector2 GetOrSetFieldValue(FieldValue fieldValueNew, bool set, Vector2 fieldValueCur) {
        return GetOrSetFieldValue(fieldValueNew, set, new Vector4(fieldValueCur.x, fieldValueCur.y, 0f, 0f));
    }

    /// <summary>
    /// Same as the Vector2 overload: z is kept and w is dropped on return.
    /// </summary>
    Vector3 GetOrSetFieldValue(FieldValue fieldValueNew, bool set, Vector3 fieldValueCur) {
        return GetOrSetFieldValue(fieldValueNew, set, new Vector4(fieldValueCur.x, fieldValueCur.y, fieldValueCur.z, 0f));
    }

    /// <summary>
    /// All vector members move as Vector4, the only vector kind SetMaterialProperty and
    /// GetMaterialProperty handle.
    /// </summary>
    Vector4 GetOrSetFieldValue(FieldValue fieldValueNew, bool set, Vector4 fieldValueCur) {
        if (set) {
            if (fieldValueNew.type != typeof(Vector4)) {
                LogError(string.Format("AnimateCardEffects set field value: Unexpected field type: expected [{0}], got [{1}]", typeof(Vector4), fieldValueNew.type));
            }
            return fieldValueNew.vectorValue;
        }

        fieldValueNew.type = typeof(Vector4);
        fieldValueNew.vectorValue = fieldValueCur;
        return fieldValueCur;
    }

    /// <summary>
    /// The type must already be set by a prior get. A null type falls into the logged unknown
    /// branch and leaves the values unchanged.
    /// </summary>
    void GetMaterialProperty(FieldValue valueResult, int materialId) {
        if (valueResult.type == typeof(float)) {
            valueResult.floatValue = _material.GetFloat(materialId);
        }
        else if (valueResult.type == typeof(Color)) {
            valueResult.colorValue = _material.GetColor(materialId);
        }
        else if (valueResult.type == typeof(Vector4)) {
            valueResult.vectorValue = _material.GetVector(materialId);
        }
        else {
            LogError(string.Format("AnimateCardEffects.GetMaterialProperty: Unknown value type: {0}", valueResult.type));
        }
    }

    /// <summary>
    /// The call is chosen by the value's type. A null type, left by an unknown layer or field, logs
    /// once and writes nothing.
    /// </summary>
    void SetMaterialProperty(int materialId, FieldValue valueNew) {
        if (valueNew.type == typeof(float)) {
            _material.SetFloat(materialId, valueNew.floatValue);
        }
        else if (valueNew.type == typeof(Color)) {
            _material.SetColor(materialId, valueNew.colorValue);
        }
        else if (valueNew.type == typeof(Vector4)) {
            _material.SetVector(materialId, valueNew.vectorValue);
        }
        else {
            LogError(string.Format("AnimateCardEffects.SetMaterialProperty: Unknown value type: {0}", valueNew.type));
        }
    }

    /// <summary>
    /// Convert the integer stored in the shader to the appropriate shader type.
    /// </summary>
    /// <param name="layer">The index of the shader in the CardEffectsMaterial.</param>
    /// <returns>The EffectType for the shader at the index provided.</returns>
    CardEffectsMaterial.EffectType GetLayerEffectType(int layer) {
        if (_material == null || !_material.HasProperty(CardEffectsMaterial.ShaderPropName(layer + CardEffectsMaterial.FIRST_LAYER_ID, CardEffectsMaterial.ShaderPropSuffix.Type))) {
            return CardEffectsMaterial.EffectType.None;
        }

        return (CardEffectsMaterial.EffectType)(int)(_material.GetFloat(CardEffectsMaterial.ShaderPropName(layer + CardEffectsMaterial.FIRST_LAYER_ID, CardEffectsMaterial.ShaderPropSuffix.Type)));
    }

    /// <summary>
    /// Linear search over the current list. Returns null when that field is not turned on for the
    /// layer or its type has no such row.
    /// </summary>
    AnimatableField FindAnimatableField(int layer, LayerField layerField) {
        foreach (var animatableField in _animatableFields) {
            if (animatableField.layer == layer && animatableField.layerField == layerField) {
                return animatableField;
            }
        }
        return null;
    }

    /// <summary>
    /// Uses Unity's scaled game time, the clock BuildMovingTextureMatrix scrolls and spins by.
    /// </summary>
    static float GetCurrentTime() {
        return Time.time;
    }

    /// <summary>
    /// Returns the current id and advances the counter. When int addition wraps past int.MaxValue
    /// the counter becomes negative, which the comparison detects, and the counter restarts at the
    /// rollover value. That forces a pass in which every layer recomposes.
    /// </summary>
    int IncrMatrixCalcId() {
        var matrixCalcIdCur = _matrixCalcIdNext;
        _matrixCalcIdNext += 1;
        if (_matrixCalcIdNext < matrixCalcIdCur) {
            _matrixCalcIdNext = MATRIX_CALC_ID_ROLLOVER;
        }
        return matrixCalcIdCur;
    }

    /// <summary>
    /// Only a zero scale is below float.Epsilon, and it becomes float.Epsilon. Non-zero scales,
    /// including negative mirroring ones, pass through unchanged.
    /// </summary>
    static float ForceValidScale(float scale) {
        if (Mathf.Abs(scale) < float.Epsilon) {
            scale = (scale < 0) ? -float.Epsilon : float.Epsilon;
        }
        return scale;
    }

    /// <summary>
    /// Only the first message per instance is logged, and later errors are dropped.
    /// </summary>
    void LogError(string msg) {
        if (!_wasErrorShown) {
            Log.Error(LogGroups.Animation, msg);
            _wasErrorShown = true;
        }
    }

    #region Runtime support
    void RefreshEditorMaterial() {
    }

    void EditorMarkAllTransformsDirty() {
    }
    #endregion

    #region EffectTypeInfo table
    /// <summary>
    /// One row per effect type lists which LayerFields may be animated and which shader property
    /// suffix each drives. CreateAnimatableFields uses this table only through FindEffectTypeInfo.
    /// A type missing from it gets no animated fields. Fields map by suffix alone, so Dissolve and
    /// Glow drive their shader values through the LinearOffset and Tilt slots.
    /// </summary>
    static EffectTypeInfo[] _effectTypeInfos = new EffectTypeInfo[]{
        new EffectTypeInfo(CardEffectsMaterial.EffectType.None, new EffectTypeField[]{
        }),
        new EffectTypeInfo(CardEffectsMaterial.EffectType.Texture, new EffectTypeField[]{
            new EffectTypeField(LayerField.Enabled, CardEffectsMaterial.ShaderPropSuffix.Enabled, "Enabled:", "Layer.enabled"),
            new EffectTypeField(LayerField.TintColor, CardEffectsMaterial.ShaderPropSuffix.ColorTint, "Tint Color:", "Layer.tint Color"),
        }),
        new EffectTypeInfo(CardEffectsMaterial.EffectType.Distortion, new EffectTypeField[]{
            new EffectTypeField(LayerField.Enabled, CardEffectsMaterial.ShaderPropSuffix.Enabled, "Enabled:", "Layer.enabled"),
        }),
        new EffectTypeInfo(CardEffectsMaterial.EffectType.FlowingTexture, new EffectTypeField[]{
            new EffectTypeField(LayerField.Enabled, CardEffectsMaterial.ShaderPropSuffix.Enabled, "Enabled:", "Layer.enabled"),
            new EffectTypeField(LayerField.TintColor, CardEffectsMaterial.ShaderPropSuffix.ColorTint, "Tint Color:", "Layer.tint Color"),
            new EffectTypeField(LayerField.LinearSpeed, CardEffectsMaterial.ShaderPropSuffix.LinearSpeed, "Speed:", "Layer.linear Speed.y"),
            new EffectTypeField(LayerField.Scale, CardEffectsMaterial.ShaderPropSuffix.Scale, "Scale U, V:", "scale.x, y"),
        }),
        new EffectTypeInfo(CardEffectsMaterial.EffectType.MovingTexture, new EffectTypeField[]{
            new EffectTypeField(LayerField.Enabled, CardEffectsMaterial.ShaderPropSuffix.Enabled, "Enabled:", "Layer.enabled"),
            new EffectTypeField(LayerField.TintColor, CardEffectsMaterial.ShaderPropSuffix.ColorTint, "Tint Color:", "Layer.tint Color"),
            new EffectTypeField(LayerField.PosOffset, CardEffectsMaterial.ShaderPropSuffix.PosOffset, "Position Offset:", "Layer.pos Offset"),
            new EffectTypeField(LayerField.Scale, CardEffectsMaterial.ShaderPropSuffix.Scale, "Scale:", "Layer.scale"),
            new EffectTypeField(LayerField.LinearOffset, CardEffectsMaterial.ShaderPropSuffix.LinearOffset, "Scroll Offset:", "Layer.linear Offset"),
            new EffectTypeField(LayerField.Tilt, CardEffectsMaterial.ShaderPropSuffix.Tilt, "Tilt:", "Layer.tilt"),
        }),
        new EffectTypeInfo(CardEffectsMaterial.EffectType.Dissolve, new EffectTypeField[]{
            new EffectTypeField(LayerField.Enabled, CardEffectsMaterial.ShaderPropSuffix.Enabled, "Enabled:", "Layer.enabled"),
            new EffectTypeField(LayerField.LinearOffset, CardEffectsMaterial.ShaderPropSuffix.LinearOffset, "Dissolve Amount:", "Layer.linear Offset.x"),
            new EffectTypeField(LayerField.Tilt, CardEffectsMaterial.ShaderPropSuffix.Tilt, "Border Width, Alpha Width:", "Layer.tilt.x, y"),
            new EffectTypeField(LayerField.TintColor, CardEffectsMaterial.ShaderPropSuffix.ColorTint, "Border Color:", "Layer.tint Color"),
        }),
        new EffectTypeInfo(CardEffectsMaterial.EffectType.Glow, new EffectTypeField[]{
            new EffectTypeField(LayerField.Enabled, CardEffectsMaterial.ShaderPropSuffix.Enabled, "Enabled:", "Layer.enabled"),
            new EffectTypeField(LayerField.TintColor, CardEffectsMaterial.ShaderPropSuffix.ColorTint, "Tint Color:", "Layer.tint Color"),
            new EffectTypeField(LayerField.LinearOffset, CardEffectsMaterial.ShaderPropSuffix.LinearOffset, "Offset:", "Layer.linear Offset.x"),
        }),
    };

    /// <summary>
    /// Describes the shader properties associated with an effect type.
    /// </summary>
    public class EffectTypeInfo
    {
        public readonly CardEffectsMaterial.EffectType type;
        /// <summary>
        /// Array order sets the order in which entries are added to _animatableFields and pushed to
        /// the material.
        /// </summary>
        public readonly EffectTypeField[] fields;

        public EffectTypeInfo(CardEffectsMaterial.EffectType type, EffectTypeField[] fields) {
            this.type = type;
            this.fields = fields;
        }
    }

    /// <summary>
    /// Defines a shader property for the effect. This class is used to store all the properties for an effect in the _effectTypeInfos static array above.
    /// </summary>
    public class EffectTypeField
    {
        public readonly LayerField layerField;
        public readonly CardEffectsMaterial.ShaderPropSuffix materialProp;
        public readonly string desc1; // unused
        public readonly string desc2; // unused

        public EffectTypeField(LayerField layerField, CardEffectsMaterial.ShaderPropSuffix materialProp, string desc1, string desc2) {
            this.layerField = layerField;
            this.materialProp = materialProp;
            this.desc1 = desc1;
            this.desc2 = desc2;
        }
    }
    #endregion

    #region AnimatableField class
    /// <summary>
    /// Stores infomration about a shader property.
    /// </summary>
    class AnimatableField
    {
        /// <summary>
        /// Zero-based layer index, the same index used for _layerTransforms, _layerTransInfos and
        /// the switch in GetOrSetFieldValue.
        /// </summary>
        public readonly int layer;
        public readonly LayerField layerField;
        /// <summary>
        /// Shader property ID from Shader.PropertyToID().
        /// </summary>
        public readonly int materialId;

        public AnimatableField(int layer, LayerField layerField, int materialId) {
            this.layer = layer;
            this.layerField = layerField;
            this.materialId = materialId;
        }
    }
    #endregion

    /// <summary>
    /// Rebuilt by CreateAnimatableFields on every Initialize. Every animated field appears once per
    /// layer, because each table row lists a field once.
    /// </summary>
    List<AnimatableField> _animatableFields = new List<AnimatableField>(10);

    #region FieldValue class
    /// <summary>
    /// Stores actual values of shader properties, where type of data is determined by 'type'.
    /// </summary>
    class FieldValue
    {
        /// <summary>
        /// A null type means nothing has been read. Callers clear it before each get, so a failed
        /// lookup cannot leave a stale type that picks the wrong material call.
        /// </summary>
        public Type type;
        public float floatValue;
        public Color colorValue;
        public Vector4 vectorValue;
    }
    #endregion

    /// <summary>
    /// Holds one value at a time while it moves between a Layer struct and the material.
    /// </summary>
    FieldValue _fieldValueReused = new FieldValue(); // Used to avoid garbage.

    #region Serializable data

    /// <summary>
    /// Contains all shader properties for one effect.
    /// </summary>
    [Serializable]
    public struct Layer
    {
        /// <summary>
        /// Booleans reach the shader as 0 or 1 floats, and vectors are widened to Vector4 with zero
        /// padding when written to the material.
        /// </summary>
        public bool enabled;
        public Color tintColor;
        public Vector2 linearOffset;
        public Vector2 linearSpeed;
        public Vector3 tilt;
        public Vector3 rotationSpeed;
        public Vector2 scale;
        public Vector2 posOffset;
    }
    #endregion

    #region Base structs and class

    /// <summary>
    /// The result of CalcTransformUV: origin is the UV at card corner (0,0), and axisU and axisV
    /// are the UV changes across the card's full width and height.
    /// </summary>
    struct TransformUV
    {
        public Vector2 origin;
        public Vector2 axisU;
        public Vector2 axisV;

        public TransformUV(Vector2 origin, Vector2 axisU, Vector2 axisV) {
            this.origin = origin;
            this.axisU = axisU;
            this.axisV = axisV;
        }

        public static readonly TransformUV identity = new TransformUV(new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f));
    }

    class LayerTransformInfo
    {
        /// <summary>
        /// Card size used when the base has no texture, which every layer falls back to in turn.
        /// </summary>
        public const int defaultWidth = 972;
        public const int defaultHeight = 1176;

        public CardEffectsMaterial.EffectType effectType;
        /// <summary>
        /// Null for None layers and for layers with no transform. Such layers get identity plus the
        /// base card matrix.
        /// </summary>
        public CardEffectTransform transform;
        public bool stretchTexture;
        public int textureWidth;
        public int textureHeight;
        public int materialIdOrigin;
        public int materialIdAxes;

        // Extra fields for moving texture.
        public MovingTextureInfo movingTextureInfo;

        /// <summary>
        /// Id of the pass that last composed this layer's matrix. 0 means never, which forces a
        /// recompose.
        /// </summary>
        public int transComposedCalcId;
        /// <summary>
        /// The layer's full card-to-texture matrix, with the base card matrix included for non-leaf
        /// or transform-less layers. The moving texture's matrix is multiplied onto it.
        /// </summary>
        public Matrix4x4 transComposedMatrix;
    }

    /// <summary>
    /// Holds the moving values read from the material at setup. The four Anim handles point to
    /// animatable fields and are non-null only for fields turned on. Speeds stay as first read.
    /// </summary>
    class MovingTextureInfo
    {
        public int layer;
        public int textureWidth;
        public int textureHeight;
        public int materialIdOrigin;
        public int materialIdAxes;
        public bool hasSpeedProps;
        public bool hasAnyAnimatingProps;
        public AnimatableField linearOffsetAnim;
        public AnimatableField tiltAnim;
        public AnimatableField scaleAnim;
        public AnimatableField posOffsetAnim;

        public Vector2 linearOffset;
        public Vector2 linearSpeed;
        public Vector3 tilt;
        public Vector3 rotSpeed;
        public Vector2 scale;
        public Vector2 posOffset;
    }
    #endregion

    /// <summary>
    /// Indexed by layer. Entries stay null until the first CreateLayerTransformInfos, which
    /// UpdateLayerTransform checks for.
    /// </summary>
    LayerTransformInfo[] _layerTransInfos = new LayerTransformInfo[CardEffectsMaterial.NUM_LAYERS];
    /// <summary>
    /// Advanced on each rebuild so every rebuild hands its transforms a new id.
    /// </summary>
    int _cardEffectTransformInitIdNext = 1;
    /// <summary>
    /// Starts at the rollover value, so the first pass after enable also recomposes every layer.
    /// </summary>
    int _matrixCalcIdNext = MATRIX_CALC_ID_ROLLOVER;
}
