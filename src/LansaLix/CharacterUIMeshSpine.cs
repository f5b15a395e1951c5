namespace LansaLix
{
    using System;
    using System.Collections.Generic;
    using DG.Tweening;
    using Spine;
    using Spine.Unity;
    using LansaLix.Logging;
    using UnityEngine;
    
    /// <summary>
    /// Spine-backed character mesh. Most getters index the AnimInfo tables that Setup builds, so
    /// Setup has to run before any animation, renderer or skeleton query.
    /// </summary>
    public class CharacterUIMeshSpine : CharacterUIMeshBase
    {
        /// <summary>
        /// Main color held in the shared property block and used as the target of the fade and
        /// flash tweens. The setter pushes the block only to the current renderer; other skeletons
        /// receive it when PlayAnim switches to them.
        /// </summary>
        public Color MaterialColor
        {
            get
            {
                AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
                return this._matProps.GetColor(CharacterUIMeshSpine._matPropIdColor);
            }
            set
            {
                _matProps.SetColor(CharacterUIMeshSpine._matPropIdColor, value);
                MeshRenderer?.SetPropertyBlock(_matProps);
            }
        }

        /// <summary>
        /// Tint channel written by SetHighlightVisible. The outline color goes here with alpha 0.3,
        /// and the selection flags are stored in separate float properties.
        /// </summary>
        public Color MaterialTintColor
        {
            get
            {
                AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
                return this._matProps.GetColor(CharacterUIMeshSpine._matPropIdTintColor);
            }
            set
            {
                _matProps.SetColor(CharacterUIMeshSpine._matPropIdTintColor, value);
                MeshRenderer?.SetPropertyBlock(_matProps);
            }
        }

        /// <summary>
        /// Maps three float shader flags to a TargetType and back.
        /// </summary>
        public RoomTargetingUI.TargetType MaterialTargetType
        {
            get
            {
                AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
                // Flags are stored as floats, so any value above 0.5 counts as set.
                bool selectionHighlighted = this._matProps.GetFloat(CharacterUIMeshSpine._matPropIdSelectionHighlighted) > 0.5f;
                bool selectionValid = this._matProps.GetFloat(CharacterUIMeshSpine._matPropIdSelectionValid) > 0.5f;
                bool selectionInvalid = this._matProps.GetFloat(CharacterUIMeshSpine._matPropIdSelectionInvalid) > 0.5f;
                // Checked from most to least specific. Valid and Invalid both also set the outline
                // flag, so testing the outline flag first would make them read back as
                // Highlighted.
                if (selectionInvalid)
                {
                    return RoomTargetingUI.TargetType.Invalid;
                }
                else if (selectionValid)
                {
                    return RoomTargetingUI.TargetType.Valid;
                }
                else if (selectionHighlighted)
                {
                    return RoomTargetingUI.TargetType.Highlighted;
                }
                else
                {
                    return RoomTargetingUI.TargetType.None;
                }
            }
            set
            {
                // Highlighted, Valid and Invalid all set the outline flag, and Valid and Invalid
                // each add exactly one extra flag. Any other value, None included, clears all
                // three flags.
                switch (value)
                {
                    case RoomTargetingUI.TargetType.Highlighted:
                        _matProps.SetFloat(CharacterUIMeshSpine._matPropIdSelectionHighlighted, 1);
                        _matProps.SetFloat(CharacterUIMeshSpine._matPropIdSelectionValid, 0);
                        _matProps.SetFloat(CharacterUIMeshSpine._matPropIdSelectionInvalid, 0);
                        break;
                    case RoomTargetingUI.TargetType.Valid:
                        _matProps.SetFloat(CharacterUIMeshSpine._matPropIdSelectionHighlighted, 1);
                        _matProps.SetFloat(CharacterUIMeshSpine._matPropIdSelectionValid, 1);
                        _matProps.SetFloat(CharacterUIMeshSpine._matPropIdSelectionInvalid, 0);
                        break;
                    case RoomTargetingUI.TargetType.Invalid:
                        _matProps.SetFloat(CharacterUIMeshSpine._matPropIdSelectionHighlighted, 1);
                        _matProps.SetFloat(CharacterUIMeshSpine._matPropIdSelectionValid, 0);
                        _matProps.SetFloat(CharacterUIMeshSpine._matPropIdSelectionInvalid, 1);
                        break;
                    default:
                        _matProps.SetFloat(CharacterUIMeshSpine._matPropIdSelectionHighlighted, 0);
                        _matProps.SetFloat(CharacterUIMeshSpine._matPropIdSelectionValid, 0);
                        _matProps.SetFloat(CharacterUIMeshSpine._matPropIdSelectionInvalid, 0);
                        break;
                }
                MeshRenderer?.SetPropertyBlock(_matProps);
            }
        }

        /// <summary>
        /// Grayscale factor, where 0 is full color and 1 is black and white; DoGrayscale tweens it.
        /// </summary>
        public float MaterialGrayscale
        {
            get
            {
                AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
                return this._matProps.GetFloat(CharacterUIMeshSpine._matPropIdGrayscale);
            }
            set
            {
                _matProps.SetFloat(CharacterUIMeshSpine._matPropIdGrayscale, value);
                MeshRenderer?.SetPropertyBlock(_matProps);
            }
        }

        /// <summary>
        /// Dissolve amount, clamped to 0..1 by DoDissolve, which tweens it linearly.
        /// </summary>
        public float MaterialDissolveAmount
        {
            get
            {
                AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
                return this._matProps.GetFloat(CharacterUIMeshSpine._matPropIdDissolveAmount);
            }
            set
            {
                _matProps.SetFloat(CharacterUIMeshSpine._matPropIdDissolveAmount, value);
                MeshRenderer?.SetPropertyBlock(_matProps);
            }
        }

        /// <summary>
        /// Resolved through the current model index and the current anim. It is therefore null
        /// before Setup plays Idle, and whenever _animCur has no AnimInfo, such as None.
        /// </summary>
        public SkeletonAnimation SkeletonAnimation
        {
            get
            {
                AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
                return this.GetAnimInfo(_curModelIndex, _animCur)?.skeleton;
            }
        }

        /// <summary>
        /// Renderer of the skeleton that holds the current anim. Every property-block push goes
        /// through it, so it is null until a clip has played.
        /// </summary>
        public MeshRenderer MeshRenderer
        {
            get
            {
                AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
                return this.GetAnimInfo(_curModelIndex, _animCur)?.meshRenderer;
            }
        }

        /// <summary>
        /// Mesh cached in the current AnimInfo; UpdateGradientEffect reads its bounds.
        /// </summary>
        public Mesh Mesh
        {
            get
            {
                AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
                return this.GetAnimInfo(_curModelIndex, _animCur)?.mesh;
            }
        }

        public override CharacterUI.Anim GetCurrentAnim()
        {
            return _animCur;
        }

        /// <summary>
        /// Creates the property block if Setup has not already created it. Setup repeats the same
        /// check because it may run before Awake.
        /// </summary>
        private void Awake()
        {
            if (_matProps == null)
            {
                _matProps = new MaterialPropertyBlock();
            }
        }

        /// <summary>
        /// Runs CleanUp with the Destroyed level, so all three tweens die, but it does not store
        /// that level in destroyedState.
        /// </summary>
        private void OnDestroy()
        {
            this.CleanUp(CharacterState.DestroyedState.Destroyed);
        }

        /// <summary>
        /// Builds the AnimInfo table for every variation, hooks Spine callbacks, hides all
        /// skeletons, collects bone followers, starts the Idle loop and fills the property block
        /// with the serialized effect settings. meshBounds comes from the renderer that the Idle
        /// loop activated.
        /// </summary>
        public override void Setup(Sprite charSprite, float facingDir, string debugName, out Bounds meshBounds)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);

            _debugName = debugName;
            _facingDir = facingDir;

            // Awake() may not have been called prior to this depending on order of initialization
            if (_matProps == null)
            {
                _matProps = new MaterialPropertyBlock();
            }

            // Pre-existing Spine character, don't need modelVariations
            if (modelVariations.Count == 0)
            {
                ModelEntry modelEntry = new ModelEntry() { count = 0, spineGroup = this.transform };
                modelVariations.Add(modelEntry);
            }

            // One pass per variation. Each pass rebuilds its AnimInfo array, so calling Setup
            // again discards earlier lookups.
            for (int modelIndex = 0; modelIndex < modelVariations.Count; modelIndex++)
            {
                // Sized by the number of enum names and indexed by each value's integer, so the
                // Anim values must fit within that count. Slots for None and for clips not found
                // stay null, and HasAnim and GetAnimInfo treat a null slot as an absent clip.
                AnimInfo[] animInfos = new AnimInfo[Enum.GetNames(typeof(CharacterUI.Anim)).Length];
                modelVariations[modelIndex].animInfos = animInfos;

                foreach (CharacterUI.Anim animType in Enum.GetValues(typeof(CharacterUI.Anim)))
                {
                    if (animType == CharacterUI.Anim.None)
                    {
                        continue;
                    }

                    AnimInfo animInfo = CreateAnimInfo(modelVariations[modelIndex].spineGroup, animType);

                    // A clip counts as found only if its skeleton already has an AnimationState;
                    // without one there is nothing to hook callbacks onto.
                    if (animInfo?.skeleton?.AnimationState == null)
                    {
                        // Warns only when the character is flagged as having anims at all.
                        // Production builds warn only for Idle on model 1. Attack and the
                        // Idle_Relentless/Attack_Spell pair are silenced by their serialized
                        // flags, and Death, Talk and Hover never warn.
                        if (!_doesNotHaveAnyAnims
                            && !(CoreUtil.IsProductionBuild()
                                 && (modelIndex != 1 || animType != CharacterUI.Anim.Idle))
                            && !(animType == CharacterUI.Anim.Attack
                                 && _doesNotHaveAnAttackAnim)
                            && !((animType == CharacterUI.Anim.Idle_Relentless || animType == CharacterUI.Anim.Attack_Spell)
                                 && !_hasOuterBossAnimations)
                            && !(animType == CharacterUI.Anim.Death || animType == CharacterUI.Anim.Talk
                                 || animType == CharacterUI.Anim.Hover))
                        {
                            LansaLix.Logging.Log.Warning(LansaLix.Logging.LogGroups.Animation,
                                $"Animation [{animType}] not found for [{CharacterUI.StripDebugNameCheatId(debugName)}] (model {modelIndex})");
                        }
                        // Leaves the slot null, so later PlayAnim calls for this clip do nothing.
                        continue;
                    }

                    animInfos[(int) animType] = animInfo;

                    // Handlers are removed before being attached, so a skeleton that holds
                    // several clips gets the handlers only once.
                    animInfo.skeleton.AnimationState.Complete -= this.HandleAnimComplete;
                    animInfo.skeleton.AnimationState.Event -= this.HandleAnimEvent;
                    animInfo.skeleton.AnimationState.Complete += this.HandleAnimComplete;
                    animInfo.skeleton.AnimationState.Event += this.HandleAnimEvent;
                }
            }

            // Hide all variations until they are animated
            SkeletonAnimation[] SkeletonAnimList = GetComponentsInChildren<SkeletonAnimation>(true);
            // Includes inactive children. The PlayAnimLoop call below re-enables only the skeleton
            // that holds Idle.
            foreach (SkeletonAnimation skeletonAnimator in SkeletonAnimList)
            {
                skeletonAnimator.gameObject.SetActive(false);
            }

            // Initialize _boneFollowers
            // BoneFollower bones get remapped based on visibility and are important to setup here
            {
                // Searched from the parent, because followers made by CreateBoneFollower are also
                // placed under the parent. Inactive followers are included so that PlayAnim
                // retargets them too.
                BoneFollower[] boneFollowers = gameObject.transform.parent.GetComponentsInChildren<BoneFollower>(true);
                // The extra capacity leaves room for followers that SpawnPersistentVFX and
                // AttachToBone add later.
                _boneFollowers = new List<BoneFollower>(boneFollowers.Length+10);
                _boneFollowers.AddRange(boneFollowers);
            }

            {
                // Fraction in 0..1, kept at least 0.2 away from the previous character's fraction
                // except at the ends of the range.
                float animStart = ChooseRandomAnimStart();
                // The fraction is scaled to seconds: 0.35 of a 2 s Idle starts at 0.7 s. If Idle
                // is missing, GetAnimDuration gives 0 and PlayAnim returns without playing.
                this.PlayAnimLoop(CharacterUI.Anim.Idle, (this.GetAnimDuration(CharacterUI.Anim.Idle) * animStart));
            }

            // _animCur is still None only if model 0 (the current index at this point) had no Idle
            // clip.
            if (_animCur == CharacterUI.Anim.None)
            {
                LansaLix.Logging.Log.Error(LansaLix.Logging.LogGroups.Animation, "Failed to set up the character mesh for " + debugName + " because no anim named Idle was found.");
            }

            // With no renderer, an empty Bounds is handed out and used for the clip helper.
            meshBounds = MeshRenderer != null ? MeshRenderer.GetComponent<MeshFilter>().mesh.bounds : new Bounds();
            // Created only once. CleanUp nulls it, so a later Setup builds a fresh one.
            if (this._clipAgainstRoom == null)
            {
                this._clipAgainstRoom = new CharacterClipAgainstRoom(transform, meshBounds);
            }

            // Same cutoff value that RimLightProps.SetProperties writes again for each rim light.
            _matProps.SetFloat(CharacterUIMeshSpine._matPropIdAlphaCutoff, this._rimLightAlphaCutoff);

            // Inclusive count of sorting orders. A range of 0 to 9 gives 10.
            _maxNumSortingOrders = CharacterUI.MaxSortingOrder - CharacterUI.MinSortingOrder + 1;
            // One id per layer/order pair, plus one. With 3 character layers and 10 orders the max
            // is 31.
            _rimLightCharIdMax = (CharacterUI.CharacterSortingLayers.Length * _maxNumSortingOrders) + 1;
            _matProps.SetFloat(CharacterUIMeshSpine._matPropIdRimLightCharIdMax, _rimLightCharIdMax);
            // _maxNumSortingOrders is now non-zero, so the id is actually computed.
            // SetSortingOrder or SetSortingLayer calls made before Setup skipped this step.
            UpdateMaterialRimLightCharId();

            _matProps.SetColor(CharacterUIMeshSpine._matPropIdGradientTopColor, _gradientTopColor);
            _matProps.SetColor(CharacterUIMeshSpine._matPropIdGradientBottomColor, _gradientBottomColor);
            // Starting values only; UpdateGradientEffect replaces them with world heights taken
            // from the mesh bounds.
            _matProps.SetFloat(CharacterUIMeshSpine._matPropIdGradientTopWorldY, -1);
            _matProps.SetFloat(CharacterUIMeshSpine._matPropIdGradientBottomWorldY, 1);

            _matProps.SetTexture(CharacterUIMeshSpine._matPropIdDissolveShapeTexture, _dissolveShapeTexture);
            _matProps.SetFloat(CharacterUIMeshSpine._matPropIdDissolveShapeWorldWidth, _dissolveShapeWorldWidth);
            _matProps.SetFloat(CharacterUIMeshSpine._matPropIdDissolveBorderAlphaWidth, _dissolveBorderAlphaWidth);
            _matProps.SetFloat(CharacterUIMeshSpine._matPropIdDissolveBorderWidth, _dissolveBorderWidth);
            _matProps.SetColor(CharacterUIMeshSpine._matPropIdDissolveBorderColor, _dissolveBorderColor);

            // Reaches only the renderer that is current now; PlayAnim pushes the block to any
            // renderer it activates later.
            MeshRenderer?.SetPropertyBlock(_matProps);
        }

        /// <summary>
        /// Releases the room clip helper, tweens and rim-light listener for the given destroyed
        /// level. It does not store the level; SetDestroyedState does that after calling it.
        /// </summary>
        private void CleanUp(CharacterState.DestroyedState destroyedState)
        {
            if (this._clipAgainstRoom != null)
            {
                this._clipAgainstRoom.OnDestroy();
                this._clipAgainstRoom = null;
            }

            // Color and grayscale tweens stop at every destroyed level.
            KillTween(ref _colorTweener);
            KillTween(ref _grayscaleTweener);

            // The dissolve tween keeps running while the character is only in the remove list, and
            // stops at Destroyed or any later level.
            if (destroyedState >= CharacterState.DestroyedState.Destroyed)
            {
                KillTween(ref _dissolveTweener);
            }

            // Detaches UpdateRimLights from the camera signal so it no longer fires for this
            // character.
            UnRegisterRimLightChangedHandler();
        }

        // Randomly start anim at some percentage between [0, 1]
        // CONSTRAINT: Only 1 char per room may be visible at any time
        // The random intervals (f) must partition line segment of length 1 and not overlap
        private static float ChooseRandomAnimStart()
        {
            // Half-width of the window around the last start that new starts avoid.
            const float nearThreshold = 0.2f;

            // The window [a, b] is clamped to 0..1. A last start of 0.1 gives a = 0 and b = 0.3.
            float a = Mathf.Max(0.0f, _lastAnimTimeStart - nearThreshold);
            float b = Mathf.Min(1.0f, _lastAnimTimeStart + nearThreshold);

            // Calc threshold that splits probability for selecting pieces [a, b], [-inf, a, [b, inf]
            float m = (1.0f - (b - a));
            // Probability of landing in [0, a]. With a last start of 0.5: a = 0.3, b = 0.7, m =
            // 0.6, threshold 0.18. x = 0.1 maps to 0.1 / 0.18 * 0.3 ≈ 0.167, and x = 0.5 maps to
            // 0.7 + (0.32 / 0.82) * 0.3 ≈ 0.817.
            float oneThreshold = a * m;

            // Select uniform random sample
            float x = RandomManager.Range(0f, 1f, RngId.NonDeterministic);

            // Map to proper interval
            float animStart = 0;

            // The first branch runs only when the threshold is above zero, so its division never
            // divides by zero. When a is 0 the threshold is 0 and every x above 0 goes to [b, 1].
            if (x < oneThreshold)
            {
                // Map from [0, oneThreshold] to [0, a]
                animStart = x / oneThreshold * a;
            }
            else if (x > oneThreshold)
            {
                // Map from [oneThreshold, 1] to [b, 1]
                animStart = b + ((x - oneThreshold) / (1.0f - oneThreshold)) * (1.0f - b);
            }
            else
            {
                // Reached only when x equals the threshold exactly, for example x = 0 with a = 0.
                animStart = a;
            }

            // Range check for the mapping; any out-of-range value is logged and then clamped
            // below.
            if (animStart < 0 || animStart > 1)
            {
                LansaLix.Logging.Log.Error(LansaLix.Logging.LogGroups.Animation, $"animStart {animStart}");
            }

            animStart = Mathf.Clamp(animStart, 0, 1);
            // Static, so the value carries over from one character's Setup to the next and spreads
            // their Idle phases apart.
            _lastAnimTimeStart = animStart;

            return animStart;
        }

        /// <summary>
        /// Showing writes the style's outline color at alpha 0.3 as the tint and takes the target
        /// type from the style. Hiding restores NoTintColor and clears all selection flags.
        /// </summary>
        public override void SetHighlightVisible(bool setVisible, SelectionStyle highlightColor)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);

            Color tintColor = NoTintColor;
            if (setVisible)
            {
                tintColor = highlightColor.OutlineColor;
                tintColor.a = 0.3f;

                // RoomTargetingUI uses other color channels
                MaterialTintColor = tintColor;
                MaterialTargetType = setVisible ? highlightColor.TargetType : RoomTargetingUI.TargetType.None;
            }
            else
            {
                // RoomTargetingUI uses other color channels
                MaterialTintColor = tintColor;
                MaterialTargetType = RoomTargetingUI.TargetType.None;
            }
        }

        /// <summary>
        /// Snaps the color to the start value right away, then tweens to the end value after
        /// setDelay. With fadeToBlack it goes from FadeinColor to FadeoutColor, otherwise the
        /// reverse. Any color tween already running is killed first.
        /// </summary>
        public override void DoSpriteFadeout(float duration, bool fadeToBlack, float setDelay = 0f)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);

            KillTween(ref _colorTweener);

            Color toColor = fadeToBlack ? FadeoutColor : FadeinColor;
            Color fromColor = fadeToBlack ? FadeinColor : FadeoutColor;

            // Set to source color
            MaterialColor = fromColor;
            _colorTweener = DOTween.To(() => { return MaterialColor; },
                               (x) => { MaterialColor = x; }, toColor, duration)
                .SetDelay(setDelay);
        }

        /// <summary>
        /// Tweens toward white with the given alpha. Only the alpha difference affects timing, but
        /// the RGB also moves to white.
        /// </summary>
        public override void DoSpriteFade(float duration, float alpha)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);

            KillTween(ref _colorTweener);

            alpha = Mathf.Clamp(alpha, 0.0f, 1.0f);
            Color toColor = new Color(1, 1, 1, alpha);

            float from = MaterialColor.a;
            // The duration is scaled by the alpha distance. Going from 1 to 0.5 with duration 2
            // takes 1 s, and an alpha already at the target gives a zero-length tween.
            duration *= Mathf.Abs(alpha - from);

            this._colorTweener = DOTween.To(() => MaterialColor,
                               (x) => MaterialColor = x, toColor, duration);
        }

        /// <summary>
        /// Resets to FadeinColor, tweens to toColor over half the duration, then tweens back over
        /// the other half. The callback runs when the return tween starts, not when it ends.
        /// </summary>
        public override void DoColorFlash(float duration, Color toColor, Action callback = null)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);

            KillTween(ref _colorTweener);

            MaterialColor = FadeinColor;

            _colorTweener = DOTween.To(() => { return MaterialColor; },
                               (x) => { MaterialColor = x; }, toColor, (duration * 0.5f)).OnComplete(() =>
                {
                    // This runs from a DOTween callback, possibly after the character has moved
                    // into the remove list.
                    AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
                    // Clears the finished first half from _colorTweener before the return tween is
                    // stored there.
                    KillTween(ref _colorTweener);

                    _colorTweener = DOTween.To(() => { return MaterialColor; },
                                       (x) => { MaterialColor = x; }, FadeinColor, (duration * 0.5f));
                    callback?.Invoke();
                });
        }

        public override void DoGrayscale(float transitionTime, float grayscaleValue, Action callback = null)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);

            KillTween(ref _grayscaleTweener);
            
            // From 0.0 (fully colorized model) to 1.0 (fully black and white)
            grayscaleValue = Mathf.Clamp(grayscaleValue, 0.0f, 1.0f);

            // The duration is scaled by the distance still to go, with a floor of 0.05 s. A
            // transitionTime of 1 going from 0 to 1 takes 1 s, and an already reached target takes
            // 0.05 s.
            float duration = Mathf.Max(0.05f, transitionTime * Mathf.Abs(grayscaleValue - MaterialGrayscale));
            _grayscaleTweener = DOTween.To(() => MaterialGrayscale,
                               (x) => MaterialGrayscale = x, grayscaleValue, duration).OnComplete(() =>
                        {
                            // Runs only if the tween reaches completion.
                            callback?.Invoke();
                        });
        }

        public override int GetSortingOrder()
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
            // Last order passed to SetSortingOrder, 0 if it was never set.
            return this._sortingOrder;
        }

        public override SortingLayers GetSortingLayer()
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
            return _sortingLayer;
        }

        /// <summary>
        /// Marks sorting as set so PlayAnim copies it to renderers it activates later. Returns true
        /// only when the value changed, and only the current renderer is updated at once.
        /// </summary>
        public override bool SetSortingOrder(int sortingOrder)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
            _sortingSet = true;

            if (sortingOrder != this._sortingOrder)
            {
                this._sortingOrder = sortingOrder;
                // MeshRenderer must be non-null here, so a clip has to have played before this
                // call.
                MeshRenderer.sortingOrder = this._sortingOrder;
                UpdateMaterialRimLightCharId();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same rules as SetSortingOrder, for the layer.
        /// </summary>
        public override bool SetSortingLayer(SortingLayers sortingLayer)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
            _sortingSet = true;

            if (sortingLayer != _sortingLayer)
            {
                _sortingLayer = sortingLayer;
                MeshRenderer.sortingLayerID = _sortingLayer.LayerID();
                UpdateMaterialRimLightCharId();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Encodes the sorting layer index and order into a float id in the range from 0 to 1 for
        /// the rim-light shader, so each layer/order pair gets a distinct id.
        /// </summary>
        private void UpdateMaterialRimLightCharId()
        {
            // Skip until _maxNumSortingOrders has been set up
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
            // Zero until Setup computes it, so earlier calls do nothing and Setup makes the call
            // itself.
            if (_maxNumSortingOrders == 0)
            {
                return;
            }

            // Out-of-range orders are only logged; the id is still computed from them.
            if (_sortingOrder < CharacterUI.MinSortingOrder || _sortingOrder > CharacterUI.MaxSortingOrder)
            {
                Log.Error(LogGroups.Engine, $"_sortingOrder {_sortingOrder} out of bounds");
            }
            // E.g. [OrderMin, OrderMax] -> [0, OrderMax-OrderMin]
            int charIdSortOrder = _sortingOrder - CharacterUI.MinSortingOrder;

            // Position of the layer in the character layer list, or -1 if it is not one of them.
            int charIdSortLayer = System.Array.IndexOf(CharacterUI.CharacterSortingLayers, _sortingLayer);
            if (charIdSortLayer < 0)
            {
                Log.Error(LogGroups.Engine, $"_sortingOrder {_sortingOrder} not found in CharacterUI.CharacterSortingLayers");
            }

            // E.g. [0, _rimLightCharIdMax]
            int charIdInt = (charIdSortLayer * _maxNumSortingOrders) + charIdSortOrder + 1;
            // Example with orders 0..9 and 3 layers (max 31): layer index 1, order 4 gives 1 * 10
            // + 4 + 1 = 15, then 15 / 31 ≈ 0.48. Since the max is a float the division keeps the
            // fraction.
            if (charIdInt > _rimLightCharIdMax)
            {
                Log.Error(LogGroups.Engine, $"charIdInt {charIdInt} greater than _rimLightCharIdMax {_rimLightCharIdMax}");
            }

            // Sadly Necessary to use Float vs Int in shader
            float charId = charIdInt / _rimLightCharIdMax;

            // Timing is important, Character setup sets for entire character state, so this will be overwritten
            this.SetMaterialPropFloat(CharacterUIMeshSpine._matPropIdRimLightCharId, charId);
        }

        /// <summary>
        /// Tweens the dissolve amount linearly, with the duration scaled by the distance left and a
        /// floor of 0.05 s. Unlike the other effects it performs no destroyed-state check.
        /// </summary>
        public override void DoDissolve(float duration, float dissolveAmount)
        {
            KillTween(ref _dissolveTweener);

            dissolveAmount = Mathf.Clamp(dissolveAmount, 0.0f, 1.0f);
            duration = Mathf.Max(0.05f, duration * Mathf.Abs(dissolveAmount - MaterialDissolveAmount));
            _dissolveTweener = DOTween.To(() => MaterialDissolveAmount,
                               (x) => MaterialDissolveAmount = x, dissolveAmount, duration)
                               .SetEase(Ease.Linear);
        }

        /// <summary>
        /// Delegates to the clip helper that Setup created. Before Setup, or after CleanUp, this
        /// does nothing.
        /// </summary>
        public override void UpdateClipBottom(CharacterState characterState, CameraControls gameCamera, RoomManager roomManager)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
            _clipAgainstRoom?.UpdateClipBottom(characterState, gameCamera, roomManager, null, this);
        }

        /// <summary>
        /// Turns the gradient's percentage positions on the mesh into world heights so the shader
        /// can blend between the two colors in world space. Both stored values are overwritten on
        /// every call.
        /// </summary>
        public override void UpdateGradientEffect()
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);

            if (MeshRenderer == null)
            {
                return;
            }

            Bounds meshBounds = Mesh.bounds;
            float meshBoundsHeight = meshBounds.max.y - meshBounds.min.y;

            // Percentages are measured up from the bottom of the bounds. With min y -1, max y 1
            // and 0.75, the local y is -1 + 2 * 0.75 = 0.5.
            float topLocalY = meshBounds.min.y + (meshBoundsHeight * _gradientTopPercent);
            float bottomLocalY = meshBounds.min.y + (meshBoundsHeight * _gradientBottomPercent);

            // Convert local y to world y
            float topWorldY = MeshRenderer.transform.TransformPoint(0, topLocalY, 0).y;
            float bottomWorldY = MeshRenderer.transform.TransformPoint(0, bottomLocalY, 0).y;

            // Stored as world heights, so the values go stale when the character moves until this
            // method runs again.
            _matProps.SetFloat(CharacterUIMeshSpine._matPropIdGradientTopWorldY, topWorldY);
            _matProps.SetFloat(CharacterUIMeshSpine._matPropIdGradientBottomWorldY, bottomWorldY);

            MeshRenderer.SetPropertyBlock(_matProps);
        }

        /// <summary>
        /// Passes the renderer's world position to the dissolve shader and does nothing when no
        /// clip is active.
        /// </summary>
        public override void UpdateDissolveEffect()
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);

            if (MeshRenderer != null)
            {
                _matProps.SetVector(CharacterUIMeshSpine._matPropIdDissolveCharWorldPos, MeshRenderer.transform.position);

                MeshRenderer.SetPropertyBlock(_matProps);
            }
        }

        /// <summary>
        /// Raw access to any float in the shared block, by shader property id.
        /// </summary>
        public float GetMaterialPropFloat(int propId)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
            return _matProps.GetFloat(propId);
        }

        /// <summary>
        /// Writes to the shared block and pushes it only when a renderer is current; otherwise the
        /// value waits for PlayAnim's next push.
        /// </summary>
        public void SetMaterialPropFloat(int propId, float value)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
            _matProps.SetFloat(propId, value);
            MeshRenderer?.SetPropertyBlock(_matProps);
        }

        // Since character's presence controls some rim lights
        private void UpdateRimLights()
        {
            // Listener for the camera's rim-lighting signal. A rim light is applied again only
            // when its current settings no longer match what the property block holds.
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
            foreach (RimLightProps rimLightProp in _rimLights)
            {
                if (rimLightProp.HasChanged(_matProps))
                {
                    this.SetRimLight(rimLightProp.rimLight);
                }
            }
        }

        /// <summary>
        /// Writes one rim light's settings into the block and pushes it. Null is ignored. Each rim
        /// light is tracked once, by reference.
        /// </summary>
        public override void SetRimLight(RimLight rimLight)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);

            if (rimLight == null)
            {
                return;
            }

            // Looks up the tracked entry by reference, so calling again for the same light updates
            // its entry instead of adding a second.
            RimLightProps rimLightProp = _rimLights.Find(x => x.rimLight == rimLight);
            if (rimLightProp == null)
            {
                rimLightProp = new RimLightProps(this, rimLight);
                _rimLights.Add(rimLightProp);
            }

            rimLightProp.SetProperties(_matProps);
            MeshRenderer.SetPropertyBlock(_matProps);

            // Registration happens once; later calls return at once because the signal is already
            // set.
            this.RegisterRimLightChangedHandler();
        }

        /// <summary>
        /// Subscribes through the camera of the first tracked rim light. If no signal is found, the
        /// field stays null and the next SetRimLight tries again.
        /// </summary>
        private void RegisterRimLightChangedHandler()
        {
            if (_rimLightingChangedSignal == null)
            {
                RimLight rimLight = _rimLights.Count > 0 ? _rimLights[0].rimLight : null;
                _rimLightingChangedSignal = rimLight?.GetRimLightCamera()?.RimLightingChangedSignal;
                _rimLightingChangedSignal?.AddListener(this.UpdateRimLights);
            }
        }

        /// <summary>
        /// Clears the field as well, so a later SetRimLight can subscribe again.
        /// </summary>
        private void UnRegisterRimLightChangedHandler()
        {
            if (_rimLightingChangedSignal != null)
            {
                _rimLightingChangedSignal.RemoveListener(this.UpdateRimLights);
                _rimLightingChangedSignal = null;
            }
        }

        /// <summary>
        /// Silhouette turns the color black and the blackout slider to 1. Leaving it restores
        /// NoTintColor and 0, replacing any fade color set before.
        /// </summary>
        public override void SetInSilhouette(bool isInSilhouette)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
            MaterialColor = isInSilhouette ? Color.black : NoTintColor;
            _matProps.SetFloat(CharacterUIMeshSpine._matPropIdBlackoutSlider, isInSilhouette ? 1 : 0);

            MeshRenderer.SetPropertyBlock(_matProps);
        }

        /// <summary>
        /// Sets the flag to 1; nothing in this component clears it again.
        /// </summary>
        public override void SetChosenVariantVisuals()
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
            _matProps.SetFloat(CharacterUIMeshSpine._matPropIdChosen, 1);
            MeshRenderer.SetPropertyBlock(_matProps);
        }

        /// <summary>
        /// Same as SetChosenVariantVisuals, but for the second chosen flag.
        /// </summary>
        public override void SetLifemotherVariantVisuals()
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
            _matProps.SetFloat(CharacterUIMeshSpine._matPropIdChosen2, 1);
            MeshRenderer.SetPropertyBlock(_matProps);
        }

        /// <summary>
        /// Checks the current model variation only.
        /// </summary>
        public override bool HasAnim(CharacterUI.Anim animType)
        {
            return HasAnim(_curModelIndex, animType);
        }

        /// <summary>
        /// True when Setup stored an AnimInfo for the clip. The index must be valid, because
        /// GetAnimInfo does no bounds check.
        /// </summary>
        private bool HasAnim(int modelIndex, CharacterUI.Anim animType)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
            return this.GetAnimInfo(modelIndex, animType) != null;
        }

        /// <summary>
        /// Duration in seconds, or 0 when the clip is missing. Setup multiplies its random start
        /// fraction by this value.
        /// </summary>
        public override float GetAnimDuration(CharacterUI.Anim animType)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);

            AnimInfo animInfo = GetAnimInfo(_curModelIndex, animType);
            if (animInfo == null)
            {
                return 0;
            }

            return animInfo.animation.Duration;
        }

        /// <summary>
        /// Returns the time of the first event with the note's name in the clip's event timelines,
        /// or -1 when the note, the clip or the event is missing.
        /// </summary>
        public float GetAnimNoteTime(CharacterUI.Anim animType, CharacterUI.AnimNote noteType)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);

            string eventName = GetNoteName(noteType);
            if (eventName == null)
            {
                return -1.0f;
            }

            AnimInfo animInfo = GetAnimInfo(_curModelIndex, animType);
            if (animInfo == null)
            {
                return -1.0f;
            }

            // All timelines are scanned, because event timelines sit among bone and slot
            // timelines.
            Timeline[] timelines = animInfo.animation.Timelines.Items;
            foreach (Timeline timeline in timelines)
            {
                EventTimeline animationTimeline = timeline as EventTimeline;
                if (animationTimeline != null)
                {
                    for (int frameIndex = 0; frameIndex < animationTimeline.FrameCount; frameIndex++)
                    {
                        if (animationTimeline.Events[frameIndex].Data.Name == eventName)
                        {
                            // Frames holds the event times in seconds, in the same order as
                            // Events.
                            return animationTimeline.Frames[frameIndex];
                        }
                    }
                }
            }

            return -1.0f; // Failed to find note in anim
        }

        /// <summary>
        /// Adds a single-event timeline for the note to the clip's Animation object, so later
        /// GetAnimNoteTime calls find it. Returns true even when an event of that name already
        /// exists.
        /// </summary>
        public bool AddAnimNote(CharacterUI.Anim animType, CharacterUI.AnimNote noteType, float noteTime)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);

            string eventName = GetNoteName(noteType);
            if (eventName == null)
            {
                return false;
            }

            AnimInfo animInfo = GetAnimInfo(_curModelIndex, animType);
            if (animInfo == null)
            {
                return false;
            }

            // One frame holding one event; noteTime is the event time in seconds.
            EventTimeline timeline = new EventTimeline(1);
            Spine.Event newEvent = new Spine.Event(noteTime, new EventData(eventName));
            timeline.SetFrame(0, newEvent);
            animInfo.animation.Timelines.Add(timeline);

            return true;
        }

        /// <summary>
        /// One-shot play on the current variation.
        /// </summary>
        public override void PlayAnim(CharacterUI.Anim animType, float duration, float startTime, Action<CharacterUI.AnimNote> animCallback)
        {
            PlayAnim(_curModelIndex, animType, false, duration, startTime, animCallback);
        }

        /// <summary>
        /// Looping play on the current variation; -1 stands for no duration.
        /// </summary>
        public override void PlayAnimLoop(CharacterUI.Anim animType, float startTime, Action<CharacterUI.AnimNote> animCallback = null)
        {
            PlayAnim(_curModelIndex, animType, true, -1, startTime, animCallback);
        }

        /// <summary>
        /// Does nothing for an invalid variation or a missing clip. Otherwise it makes the target
        /// skeleton and group the only active ones, gives them the block, sorting and bone
        /// followers, then sets the clip on track 0 from startTime.
        /// </summary>
        private void PlayAnim(int modelIndex, CharacterUI.Anim animType, bool loop, float duration, float startTime, Action<CharacterUI.AnimNote> animCallback)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);

            if (!modelVariations.HasIndex(modelIndex))
            {
                return;
            }

            if (!this.HasAnim(modelIndex, animType))
            {
                return;
            }

            ModelEntry modelEntryNew = modelVariations[modelIndex];
            AnimInfo animInfoNew = this.GetAnimInfo(modelIndex, animType);

            // Outgoing state. animInfo is null while _animCur is None, as on Setup's first call.
            ModelEntry modelEntry = modelVariations[_curModelIndex];
            AnimInfo animInfo = GetAnimInfo(_curModelIndex, _animCur);

            // Switch to different anim
            if (modelEntry != modelEntryNew || animInfo?.skeleton != animInfoNew.skeleton)
            {
                // Old anim
                _animCurCallback = null;
                // The outgoing skeleton's tracks are cleared before it is deactivated. Its
                // callback was dropped just above, so no complete or event from it reaches the new
                // caller.
                if (animInfo != null)
                {
                    animInfo.skeleton.AnimationState.ClearTracks();
                    animInfo.skeleton.AnimationState.SetEmptyAnimations(0);
                }

                if (animInfo != null)
                {
                    animInfo.skeleton.gameObject.SetActive(false);
                }

                // New anim
                animInfoNew.skeleton.gameObject.SetActive(true);

                // Group visibility changes only when the variation itself changes; clips in the
                // same group just swap skeletons.
                if (modelEntry != modelEntryNew)
                {
                    if (modelEntry != null)
                    {
                        modelEntry.spineGroup.gameObject.SetActive(false);
                    }

                    modelEntryNew.spineGroup.gameObject.SetActive(true);
                }
            }

            // Only a newly active renderer needs these values, since the current one already holds
            // them.
            if (modelEntry != modelEntryNew || animInfo?.skeleton != animInfoNew.skeleton)
            {
                animInfoNew.meshRenderer.SetPropertyBlock(_matProps);
                // Until a SetSorting call has happened, each renderer keeps its own sorting.
                if (_sortingSet)
                {
                    animInfoNew.meshRenderer.sortingOrder = _sortingOrder;
                    animInfoNew.meshRenderer.sortingLayerID = _sortingLayer.LayerID();
                }

                // Every tracked follower moves to the new skeleton, including those made by
                // CreateBoneFollower.
                foreach (BoneFollower boneFollower in _boneFollowers)
                {
                    boneFollower.SkeletonRenderer = animInfoNew.skeleton;
                }
            }

            // Updated before SetAnimation, because the SkeletonAnimation getter resolves through
            // these fields.
            _curModelIndex = modelIndex;
            _animCurCallback = animCallback;
            _animCur = animType;

            // Always track 0. TrackTime is in seconds, so the loop starts part-way in when
            // startTime is above 0.
            TrackEntry trackEntry = this.SkeletonAnimation.AnimationState.SetAnimation(0, animInfoNew.animation, loop);
            trackEntry.TrackTime = startTime;
        }

        /// <summary>
        /// Searches every Spine skeleton under the variation root, inactive ones included, for the
        /// Spine clip named in ANIM_NAMES and returns the first match, or null.
        /// </summary>
        private AnimInfo CreateAnimInfo(Transform rootTransform, CharacterUI.Anim animType)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);

            string animName;
            // Any Anim without an entry in ANIM_NAMES is logged and treated as absent.
            if (!ANIM_NAMES.TryGetValue(animType, out animName))
            {
                LansaLix.Logging.Log.Error(LogGroups.Animation, $"CreateAnimInfo: Unknown animation name for [{animType}]");
                return null;
            }

            {
                SkeletonAnimation[] spineAnim_byVariation = rootTransform.GetComponentsInChildren<SkeletonAnimation>(true);
                foreach (SkeletonAnimation spineAnim in spineAnim_byVariation)
                {
                    // If any part of the chain is missing, this skeleton simply does not match.
                    var spineAnimation = spineAnim.OrNull()?.SkeletonDataAsset.OrNull()?.GetSkeletonData(false)?.FindAnimation(animName);
                    if (spineAnimation != null)
                    {
                        // Cache for performance
                        MeshRenderer meshRenderer = spineAnim.GetComponent<MeshRenderer>();
                        // A skeleton with the clip but no renderer ends the search; later
                        // skeletons are not tried.
                        if (meshRenderer == null)
                        {
                            LansaLix.Logging.Log.Error(LogGroups.Animation, $"CreateAnimInfo: Characer [{_debugName}] has a SkeletonAnimation for [{animType}] but no MeshRenderer");
                            return null;
                        }

                        return new AnimInfo(animType, spineAnim, meshRenderer, spineAnimation);
                    }
                }
            }

            return null; // Animation not found
        }

        /// <summary>
        /// No bounds or null checks: the index must be valid and Setup must already have filled
        /// animInfos.
        /// </summary>
        private AnimInfo GetAnimInfo(int modelIndex, CharacterUI.Anim animType)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
            return modelVariations[modelIndex].animInfos[(int) animType];
        }

        /// <summary>
        /// Renderer for a clip on the current variation, or null when the clip is missing.
        /// </summary>
        public override MeshRenderer GetMeshRenderer(CharacterUI.Anim animType)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
            AnimInfo animInfo = GetAnimInfo(_curModelIndex, animType);
            return animInfo?.meshRenderer;
        }

        /// <summary>
        /// Reads track 0 of the current skeleton; false when nothing is playing.
        /// </summary>
        private bool IsCurAnimLooping()
        {
            return SkeletonAnimation?.AnimationState.GetCurrent(0)?.Loop ?? false;
        }

        /// <summary>
        /// True when the current variation holds the current anim.
        /// </summary>
        private bool IsCurAnimValid()
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
            return HasAnim(_animCur);
        }

        /// <summary>
        /// Reverse lookup in ANIM_NOTES; null means the note has no Spine event name, and callers
        /// then give -1 or false.
        /// </summary>
        private static string GetNoteName(CharacterUI.AnimNote noteType)
        {
            foreach (KeyValuePair<string, CharacterUI.AnimNote> kvp in ANIM_NOTES)
            {
                if (kvp.Value == noteType)
                {
                    return kvp.Key;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the Destroyed threshold, so completes arriving while the character is only in the
        /// remove list pass without a report. For a looping clip Spine raises Complete at the end
        /// of each loop.
        /// </summary>
        private void HandleAnimComplete(TrackEntry trackEntry)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.Destroyed);
            _animCurCallback?.Invoke(CharacterUI.AnimNote.Complete);
        }

        /// <summary>
        /// Turns a Spine event into a note for the current callback; event names not in ANIM_NOTES
        /// are logged and dropped.
        /// </summary>
        private void HandleAnimEvent(TrackEntry trackEntry, Spine.Event animEvent)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);

            CharacterUI.AnimNote noteType;
            if (!ANIM_NOTES.TryGetValue(animEvent.Data.Name, out noteType))
            {
                LansaLix.Logging.Log.Error(LogGroups.Animation, "HandleAnimEvent: Unknown note type for Spine animation event [" + animEvent.Data.Name + "]");
                return;
            }

            _animCurCallback?.Invoke(noteType);
        }

        /// <summary>
        /// Fills the list with the world positions of bones whose names start with the location's
        /// prefix. The list is cleared first and stays empty when nothing matches.
        /// </summary>
        public override void GetVfxPositions(List<Vector3> positionsFound, VfxAtLoc.Location location)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);

            positionsFound.Clear();
            using (GenericPools.GetList(out List<Bone> bones))
            {
                this.FindBones(bones, location);

                foreach (Bone bone in bones)
                {
                    // Convert spine space to world space
                    Vector3 posVfx = SkeletonAnimation.transform.TransformPoint(new Vector3(bone.WorldX, bone.WorldY, 0));

                    // Use z depth of character
                    posVfx.z = this.transform.position.z + CharacterUIMeshSpine._spawnVfxOffsetZ;

                    // Each position keeps the bone's x and y but takes the character's depth plus
                    // the VFX offset.
                    positionsFound.Add(posVfx);
                }
            }
        }

        /// <summary>
        /// Destroys the objects from the previous spawn, then puts one prefab instance on each
        /// matching bone through a new bone follower. Only the instances go into vfxSpawned.
        /// </summary>
        public override void SpawnPersistentVFX(List<GameObject> vfxSpawned, VfxAtLoc vfxAtLoc)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
            foreach (GameObject vfx in vfxSpawned)
            {
                UnityEngine.GameObject.Destroy(vfx);
            }
            vfxSpawned.Clear();

            GameObject vfxBonePrefab = vfxAtLoc.GetVfxPrefab(_facingDir);
            if (vfxBonePrefab == null)
            {
                return;
            }

            using (GenericPools.GetList(out List<Bone> bones))
            {
                this.FindBones(bones, vfxAtLoc.GetSpawnLocation());

                foreach (Bone bone in bones)
                {
                    // A new follower per bone, tracked so that PlayAnim retargets it when the
                    // skeleton changes.
                    BoneFollower boneFollower = this.CreateBoneFollower();
                    boneFollower.SetBone(bone.Data.Name);

                    // Parent to follow bone
                    GameObject vfxParent = new GameObject("VfxParent");
                    vfxParent.transform.SetParent(boneFollower.transform, false);

                    GameObject vfxObject = Instantiate(vfxBonePrefab, vfxParent.transform);

                    // Applied after instantiation; the offset is on z only, with the rotation from
                    // the VFX facing and the character's direction.
                    vfxParent.transform.localPosition = new Vector3(0, 0, CharacterUIMeshSpine._spawnVfxOffsetZ);
                    vfxParent.transform.localRotation = CharacterUI.GetVfxRotation(vfxAtLoc.GetFacing(), _facingDir);

                    vfxSpawned.Add(vfxObject);
                }
            }
        }

        /// <summary>
        /// Re-parents the given transform under a new follower on each matching bone. When several
        /// bones match, it ends up under the last one.
        /// </summary>
        public void AttachToBone(Transform transform, VfxAtLoc.Location vfxAtLocLocation)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
            using (GenericPools.GetList(out List<Bone> bones))
            {
                this.FindBones(bones, vfxAtLocLocation);

                foreach (Bone bone in bones)
                {
                    BoneFollower boneFollower = this.CreateBoneFollower();
                    boneFollower.SetBone(bone.Data.Name);

                    transform.SetParent(boneFollower.transform, false);
                    transform.localPosition = new Vector3(0, 0, CharacterUIMeshSpine._spawnVfxOffsetZ);
                }
            }
        }

        /// <summary>
        /// Prefix search on the current skeleton. The list stays empty when the location has no
        /// prefix or no clip is active.
        /// </summary>
        private void FindBones(List<Bone> bonesFound, VfxAtLoc.Location location)
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
            bonesFound.Clear();

            string bonePrefix = VfxAtLoc.GetInfo(location)?.bonePrefix;
            if (bonePrefix != null && SkeletonAnimation != null)
            {
                SkeletonAnimation.skeleton.FindBonesWithPrefix(bonesFound, bonePrefix);
            }
        }

        /// <summary>
        /// Creates a follower under this transform's parent, bound to the current skeleton and
        /// added to _boneFollowers so later skeleton switches move it too.
        /// </summary>
        private BoneFollower CreateBoneFollower()
        {
            AssertNotDestroyed(CharacterState.DestroyedState.InRemoveList);
            BoneFollower boneFollower = new GameObject("BoneCreated")
            {
                transform =
                {
                    parent = transform.parent,
                    localPosition = Vector3.zero
                }
            }.AddComponent<BoneFollower>();

            boneFollower.SkeletonRenderer = SkeletonAnimation;

            // Track it
            _boneFollowers.Add(boneFollower);
            return boneFollower;
        }

        /// <summary>
        /// Returns the live list, which Setup fills on first use when empty.
        /// </summary>
        public override IReadOnlyList<ModelEntry> GetModelVariations()
        {
            return this.modelVariations;
        }

        /// <summary>
        /// Switches variation while keeping the current anim, loop state and callback. The clip
        /// restarts at time 0. Same index, invalid index or a variation without this clip leaves
        /// everything as it is.
        /// </summary>
        public override void UpdateModelVariation(int modelIndex)
        {
            if (modelIndex == _curModelIndex)
            {
                return;
            }

            if (!modelVariations.HasIndex(modelIndex))
            {
                return;
            }

            this.PlayAnim(modelIndex, _animCur, this.IsCurAnimLooping(), 0, 0, _animCurCallback);
        }

        /// <summary>
        /// Reports when the level does not advance, but still cleans up and stores the new level.
        /// </summary>
        public override void SetDestroyedState(CharacterState.DestroyedState destroyedState)
        {
            // Assert non-conforming destroyed states
            if (destroyedState <= this.destroyedState)
            {
                LansaLix.Logging.Log.Error(LogGroups.Engine, $"Error: CharacterUIMeshSpine.SetDestroyedState: {_debugName}: Current destroyed state {this.destroyedState}, New destroyed state {destroyedState}");
            }

            CleanUp(destroyedState);
            this.destroyedState = destroyedState;
        }

        /// <summary>
        /// Only takes effect while the state is exactly InRemoveList; see AssertNotDestroyed.
        /// </summary>
        public override void SetAllowDestroyedAccess(bool allow)
        {
            this.allowDestroyedAccess = allow;
        }

        /// <summary>
        /// Reports when the current level is at or past the given threshold. The one exception is a
        /// state of exactly InRemoveList with access allowed. It only logs and never stops the
        /// caller.
        /// </summary>
        public override void AssertNotDestroyed(CharacterState.DestroyedState destroyedStateNotAllowed = CharacterState.DestroyedState.InRemoveList)
        {
            if (destroyedState >= destroyedStateNotAllowed)
            {
                // Allow access during RemovalStage and if allowed
                if (destroyedState != CharacterState.DestroyedState.InRemoveList || !allowDestroyedAccess)
                {
                    // Production builds log an error; other builds log at Exception level.
                    LansaLix.Logging.LogType logType = CoreUtil.IsProductionBuild() ? LansaLix.Logging.LogType.Error : LansaLix.Logging.LogType.Exception;
                    LansaLix.Logging.Log.LogAType(logType, LogGroups.Engine, @$"Error: CharacterUIMeshSpine.AssertNotDestroyed: [DDI] {_debugName}: destroyed state {destroyedState}{Environment.NewLine}{Environment.NewLine}{CoroutineController.CurrentExecuting}{Environment.NewLine}, Coroutine stack: [{CoroutineController.CurrentExecuting?.PrintStack("|")}]");
                }
            }
        }

        /// <summary>
        /// Silences the missing-Attack warning in Setup.
        /// </summary>
        [SerializeField]
        private bool _doesNotHaveAnAttackAnim = false;

        /// <summary>
        /// When false, missing Idle_Relentless and Attack_Spell clips give no warning.
        /// </summary>
        [SerializeField]
        private bool _hasOuterBossAnimations = false;

        /// <summary>
        /// Silences every missing-clip warning in Setup.
        /// </summary>
        [SerializeField]
        private bool _doesNotHaveAnyAnims = false;

        /// <summary>
        /// Each entry names a group transform whose skeletons supply that variation's clips; Setup
        /// adds one entry for this transform when the list is empty.
        /// </summary>
        [Header("Variations (Fun Guy)")]
        [SerializeField]
        private List<ModelEntry> modelVariations = new List<ModelEntry>();

        [Header("Gradient Effect")]
        [SerializeField]
        private float _gradientTopPercent = 0.0f; // Meshes are centered on zero so the top is always zero
        [SerializeField]
        private Color _gradientTopColor = Color.clear;
        /// <summary>
        /// Fraction of mesh height, measured up from the bottom of the bounds, where the bottom
        /// gradient color sits.
        /// </summary>
        [SerializeField]
        private float _gradientBottomPercent = 0.0f;
        [SerializeField]
        private Color _gradientBottomColor = Color.clear;

        /// <summary>
        /// Copied into the property block once, in Setup.
        /// </summary>
        [Header("Dissolve Effect")]
        [SerializeField]
        private Texture _dissolveShapeTexture;
        [SerializeField]
        private float _dissolveShapeWorldWidth = 0.0f;
        [SerializeField]
        private float _dissolveBorderAlphaWidth = 0.0f;
        [SerializeField]
        private float _dissolveBorderWidth = 0.0f;
        [SerializeField]
        private Color _dissolveBorderColor = Color.clear;
        /// <summary>
        /// Written to the block by Setup and again by each rim light's SetProperties; HasChanged
        /// compares against it.
        /// </summary>
        [SerializeField]
        private float _rimLightAlphaCutoff = 0.1f;

        /// <summary>
        /// Anim to Spine clip name. The Attack_Spell clip is looked up as "Spell".
        /// </summary>
        private static readonly Dictionary<CharacterUI.Anim, string> ANIM_NAMES = new Dictionary<CharacterUI.Anim, string>()
        {
            { CharacterUI.Anim.Idle, "Idle"},
            { CharacterUI.Anim.Attack, "Attack"},
            { CharacterUI.Anim.HitReact, "HitReact"},
            { CharacterUI.Anim.Idle_Relentless, "Idle_Relentless"},
            { CharacterUI.Anim.Attack_Spell, "Spell"},
            { CharacterUI.Anim.Death, "Death"},
            { CharacterUI.Anim.Talk, "Talk"},
            { CharacterUI.Anim.Hover, "Hover"},
        };

        /// <summary>
        /// Spine event name to note; GetNoteName searches it in reverse.
        /// </summary>
        private static readonly Dictionary<string, CharacterUI.AnimNote> ANIM_NOTES = new Dictionary<string, CharacterUI.AnimNote>()
        {
            { "hit", CharacterUI.AnimNote.AttackOrExecuteAction },
        };

        private static readonly int _matPropIdMainTex = Shader.PropertyToID("_MainTex");
        private static readonly int _matPropIdColor = Shader.PropertyToID("_Color");
        private static readonly int _matPropIdTintColor = Shader.PropertyToID("_TintColor");
        private static readonly int _matPropIdGrayscale = Shader.PropertyToID("_GrayScale_Factor");
        private static readonly int _matPropIdRimLightCharId = Shader.PropertyToID("_RimLightCharId");
        private static readonly int _matPropIdRimLightCharIdMax = Shader.PropertyToID("_RimLightCharIdMax");
        private static readonly int _matPropIdAlphaCutoff = Shader.PropertyToID("_RimLightAlphaCutoff");
        private static readonly int _matPropIdGradientTopWorldY = Shader.PropertyToID("_GradientTopWorldY");
        private static readonly int _matPropIdGradientBottomWorldY = Shader.PropertyToID("_GradientBottomWorldY");
        private static readonly int _matPropIdGradientTopColor = Shader.PropertyToID("_GradientTopColor");
        private static readonly int _matPropIdGradientBottomColor = Shader.PropertyToID("_GradientBottomColor");
        private static readonly int _matPropIdDissolveAmount = Shader.PropertyToID("_DissolveAmount");
        private static readonly int _matPropIdDissolveShapeTexture = Shader.PropertyToID("_DissolveShapeTexture");
        private static readonly int _matPropIdDissolveShapeWorldWidth = Shader.PropertyToID("_DissolveShapeWorldWidth");
        private static readonly int _matPropIdDissolveBorderAlphaWidth = Shader.PropertyToID("_DissolveBorderAlphaWidth");
        private static readonly int _matPropIdDissolveBorderWidth = Shader.PropertyToID("_DissolveBorderWidth");
        private static readonly int _matPropIdDissolveBorderColor = Shader.PropertyToID("_DissolveBorderBorderColor");
        private static readonly int _matPropIdDissolveCharWorldPos = Shader.PropertyToID("_DissolveCharWorldPos");

        /// <summary>
        /// The three selection flags behind MaterialTargetType.
        /// </summary>
        private static readonly int _matPropIdSelectionHighlighted = Shader.PropertyToID("_Selection_Outline");
        private static readonly int _matPropIdSelectionValid = Shader.PropertyToID("_Selected");
        private static readonly int _matPropIdSelectionInvalid = Shader.PropertyToID("_Invalid");
        private static readonly int _matPropIdChosen = Shader.PropertyToID("_Chosen");
        private static readonly int _matPropIdBlackoutSlider = Shader.PropertyToID("_Blackout_Slider");
        private static readonly int _matPropIdChosen2 = Shader.PropertyToID("_Chosen_2");

        /// <summary>
        /// Camera signal UpdateRimLights is subscribed to; null while unsubscribed.
        /// </summary>
        private Signal _rimLightingChangedSignal;

        // Rim Light
        private int _maxNumSortingOrders = 0;
        private float _rimLightCharIdMax; // Max 255 allowed, but using float..see shader
        private List<RimLightProps> _rimLights = new List<RimLightProps>(2); // expects max of 1 per camera, but 2 viewable camera at a time

        // Current Animation state
        private string _debugName = string.Empty;
        private float _facingDir = 1f;
        private CharacterUI.Anim _animCur = CharacterUI.Anim.None;
        private Action<CharacterUI.AnimNote> _animCurCallback = null;
        /// <summary>
        /// Every follower PlayAnim retargets; filled in Setup and extended by CreateBoneFollower.
        /// </summary>
        private List<BoneFollower> _boneFollowers;
        /// <summary>
        /// Shared by all of this character's renderers, so values set while one skeleton is active
        /// carry over to the next.
        /// </summary>
        private MaterialPropertyBlock _matProps;
        private int _sortingOrder = 0;
        private SortingLayers _sortingLayer = SortingLayers.Default;
        /// <summary>
        /// Set by the first SetSorting call; after that PlayAnim copies sorting to new renderers.
        /// </summary>
        private bool _sortingSet = false;

        private CharacterClipAgainstRoom _clipAgainstRoom = null;

        /// <summary>
        /// Each effect keeps its own tween, so starting one kills only the earlier tween of the
        /// same kind.
        /// </summary>
        private Tween _grayscaleTweener = null;
        private Tween _colorTweener = null;
        private Tween _dissolveTweener = null;

        /// <summary>
        /// Current model entry
        /// </summary>
        private int _curModelIndex = 0;

        /// <summary>
        /// Shared across all instances; ChooseRandomAnimStart reads and updates it.
        /// </summary>
        private static float _lastAnimTimeStart = 0;

        /// <summary>
        /// Depth offset for VFX positions and parents.
        /// </summary>
        private static float _spawnVfxOffsetZ = -0.2f;

        /// <summary>
        /// Only ever raised through SetDestroyedState; AssertNotDestroyed compares against it.
        /// </summary>
        private CharacterState.DestroyedState destroyedState;
        private bool allowDestroyedAccess;

        /// <summary>
        /// One model variation. spineGroup is the root searched for its clips and toggled when the
        /// variation changes.
        /// </summary>
        [Serializable]
        public sealed class ModelEntry
        {
            [SerializeField]
            public int count;

            [SerializeField]
            public Transform spineGroup;

            /// <summary>
            /// Not serialized; Setup fills it, indexed by Anim.
            /// </summary>
            [NonSerialized]
            public AnimInfo[] animInfos;
        }

        /// <summary>
        /// Lookup result tying one clip to the skeleton and renderer that play it.
        /// </summary>
        public class AnimInfo
        {
            public readonly CharacterUI.Anim animType;
            public readonly SkeletonAnimation skeleton;
            public readonly MeshRenderer meshRenderer;
            public readonly global::Spine.Animation animation;
            public readonly Mesh mesh;

            public AnimInfo(CharacterUI.Anim animType, SkeletonAnimation skeleton, MeshRenderer meshRenderer, global::Spine.Animation animation)
            {
                // Only asserts; with a null renderer the mesh lookup below fails anyway.
                LansaLix.Logging.Log.Assert(skeleton != null && meshRenderer != null && animation != null, LansaLix.Logging.LogGroups.Animation);
                this.animType = animType;
                this.skeleton = skeleton;
                this.meshRenderer = meshRenderer;
                this.animation = animation;

                // Cache for performance
                this.mesh = meshRenderer.GetComponent<MeshFilter>().mesh;
            }
        }

        /// <summary>
        /// One rim light's shader property ids. The ids come from the light's id, so up to one
        /// light per id writes its own slots in the shared block.
        /// </summary>
        private class RimLightProps
        {
            public readonly RimLight rimLight;
            private readonly CharacterUIMeshSpine _characterUIMeshSpine;
            private readonly int _matPropIdEnabled;
            private readonly int _matPropIdColor;
            private readonly int _matPropIdThickness;
            private readonly int _matPropIdLightDir;
            private readonly int _matPropIdStencilTexture;

            public RimLightProps(CharacterUIMeshSpine characterUIMeshSpine, RimLight rimLight)
            {
                this.rimLight = rimLight;
                this._characterUIMeshSpine = characterUIMeshSpine;
                // The light's id is built into each name; an id of 2 gives "_RimLight2Color".
                string prefix = $"_RimLight{this.rimLight.GetId()}";
                _matPropIdEnabled = Shader.PropertyToID(prefix + "Enabled");
                _matPropIdColor = Shader.PropertyToID(prefix + "Color");
                _matPropIdThickness = Shader.PropertyToID(prefix + "Thickness");
                _matPropIdLightDir = Shader.PropertyToID(prefix + "LightDir");
                // Not prefixed, so all rim lights write the same stencil slot.
                _matPropIdStencilTexture = Shader.PropertyToID("_RimLightStencilTexture");
            }

            /// <summary>
            /// Writes the light's current settings into the block; the caller pushes it to the
            /// renderer.
            /// </summary>
            public void SetProperties(MaterialPropertyBlock matProps)
            {
                matProps.SetFloat(_matPropIdEnabled, rimLight.IsEnabled() ? 1 : 0);
                matProps.SetColor(_matPropIdColor, rimLight.GetColor());
                matProps.SetFloat(_matPropIdThickness, rimLight.GetThickness());
                matProps.SetVector(_matPropIdLightDir, CalcLightDir());
                matProps.SetFloat(CharacterUIMeshSpine._matPropIdAlphaCutoff, _characterUIMeshSpine._rimLightAlphaCutoff);

                // With no stencil, the block keeps whatever texture it already held.
                if (rimLight.GetStencilTexture() != null)
                {
                    matProps.SetTexture(_matPropIdStencilTexture, rimLight.GetStencilTexture());
                }
            }

            /// <summary>
            /// True when any stored value differs from the light's current settings. Floats and
            /// colors are compared approximately, the stencil by reference.
            /// </summary>
            public bool HasChanged(MaterialPropertyBlock matProps)
            {
                if (!Mathf.Approximately(matProps.GetFloat(_matPropIdEnabled), rimLight.IsEnabled() ? 1 : 0))
                {
                    return true;
                }

                if (!ColorUtil.Approximately(matProps.GetColor(_matPropIdColor), rimLight.GetColor()))
                {
                    return true;
                }

                if (!Mathf.Approximately(matProps.GetFloat(_matPropIdThickness), rimLight.GetThickness()))
                {
                    return true;
                }

                // Compares the stored vector against the direction computed from the current
                // angle.
                if (matProps.GetVector(_matPropIdLightDir).DidChange(CalcLightDir()))
                {
                    return true;
                }

                if (!Mathf.Approximately(matProps.GetFloat(_matPropIdAlphaCutoff), _characterUIMeshSpine._rimLightAlphaCutoff))
                {
                    return true;
                }

                if (matProps.GetTexture(_matPropIdStencilTexture) != rimLight.GetStencilTexture())
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Turns the angle in degrees into a unit vector in x and y: 0 gives (1, 0) and 90
            /// gives (0, 1).
            /// </summary>
            private Vector4 CalcLightDir()
            {
                float theta = this.rimLight.GetAngle();
                float x = Mathf.Cos(theta * Mathf.Deg2Rad);
                float y = Mathf.Sin(theta * Mathf.Deg2Rad);
                return new Vector4(x, y, 0, 0);
            }
        }
    }
}
