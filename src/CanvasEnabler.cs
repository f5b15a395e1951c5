using System.Collections.Generic;
using Coffee.UIExtensions;
using UnityEngine;
using UnityEngine.UI;

// Simple class to disable Canvas child systems when the Canvas itself is disabled
// Doing so re-combines all UI geometry which can cause stutter in the game
// www.goalsmashers.com/stuttering-in-unity-particle-ui-images-to-the-rescue/
public sealed class CanvasEnabler {
    public sealed class Elem<T> {
        public T component;
        public Elem(T component) { this.component = component; }
    }

    private Canvas                          _canvas;
    private List<Elem<ParticleSystem>>      _particleSystems    = new List<Elem<ParticleSystem>>();
    private List<Elem<UIParticle>>          _uiParticles        = new List<Elem<UIParticle>>();
    private List<Elem<Image>>               _images             = new List<Elem<Image>>();

    /// <summary>
    /// Accepts a Canvas or any component on the Canvas's object. Children are gathered once here,
    /// inactive ones included, so anything added later needs ReCollect.
    /// </summary>
    public CanvasEnabler(Component componentWithCanvas) {
        _canvas = componentWithCanvas as Canvas ?? componentWithCanvas.GetComponent<Canvas>();
        Collect();
    }

    private void Collect() {
        CollectParticleSystems();
        CollectUIParticles();
        CollectImages();
    }

    public void SetEnabled(bool enabled, bool force = false) {
        // Does nothing when the canvas already has the requested state, unless force is set.
        if (enabled != _canvas.enabled || force) {
            // In both directions the children are switched while the canvas is on: after enabling
            // it, and before disabling it.
            if (enabled) {
                _canvas.enabled = true;
                SetParticleSystemsEnabled(enabled);
                SetUIParticlesEnabled(enabled);
                SetImagesEnabled(enabled);
            } else {
                SetImagesEnabled(enabled);
                SetUIParticlesEnabled(enabled);
                SetParticleSystemsEnabled(enabled);
                _canvas.enabled = false;
            }
        }
    }

    public void ReCollect() {
        Collect();
        // force reapplies the current state to the newly gathered items, which the unchanged-state
        // check would otherwise skip.
        SetEnabled(_canvas.enabled, true);
    }

    private void CollectImages() {
        _images.Clear();
        var images = _canvas.GetComponentsInChildren<Image>(true);
        foreach (var c in images) {
            _images.Add(new Elem<Image>(c));
        }
    }

    private void SetImagesEnabled(bool enabled) {
        foreach (var c in _images) {
            c.component.enabled = enabled;
        }
    }

    private void CollectParticleSystems() {
        _particleSystems.Clear();
        // Get all particle systems under the canvas
        var particleSystems = _canvas.GetComponentsInChildren<ParticleSystem>(true);
        foreach (var c in particleSystems) {
            // only add the parent objects to the lists, because otherwise
            // we'll call the methods on these particle systems twice
            if (c.transform.parent == null || c.transform.parent.GetComponent<ParticleSystem>() == null) {
                _particleSystems.Add(new Elem<ParticleSystem>(c));
            }
        }
    }

    private void SetParticleSystemsEnabled(bool enabled) {
        foreach (var c in _particleSystems) {
            if (enabled) {
                // Play will throw an error if the gameObject is disabled
                if (c.component.gameObject.activeSelf) {
                   c.component.Play();
                }
            } else {
                // Stop runs on every collected root whether or not its object is active. Only Play
                // checks activeSelf.
                c.component.Stop();
            }
        }
    }

    private void CollectUIParticles() {
        _uiParticles.Clear();
        // Get all UI particle systems under the canvas
        var uiParticles = _canvas.GetComponentsInChildren<UIParticle>(true);
        foreach (var c in uiParticles) {
            _uiParticles.Add(new Elem<UIParticle>(c));
        }
    }

    private void SetUIParticlesEnabled(bool enabled) {
        foreach (var c in _uiParticles) {
            // UIParticle components are toggled through enabled rather than played or stopped.
            c.component.enabled = enabled;
        }
    }
}
