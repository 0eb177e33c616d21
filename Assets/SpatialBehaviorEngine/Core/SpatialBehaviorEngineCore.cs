/*
 * Declares the interfaces for feature providers, state estimators, model adapters, behavior
 * generators, consumers, renderer adapters and trajectory samplers. It also defines the trajectory
 * types and the TrajectorySpec that samplers evaluate. Generators take a state and a
 * SpatialBehaviorContext and return a SpatialBehavior.
 */
using System;
using UnityEngine;

namespace SpatialBehaviorEngine
{
    public interface IAudioFeatureProvider
    {
        AudioObjectState GetCurrentState(string objectId);
    }

    public interface IModelAdapter<TInput, TOutput>
    {
        TOutput Predict(TInput input);
    }

    public interface ISpatialBehaviorConsumer
    {
        void ApplyBehavior(SpatialBehavior behavior, float time);
    }

    public interface ISpatialBehaviorGenerator<TState>
    {
        SpatialBehavior Generate(TState state, SpatialBehaviorContext context);
    }

    public interface ISpatialRendererAdapter
    {
        void ApplyToRenderer(SpatialBehavior behavior);
    }

    public interface IStateEstimator<TInput, TState>
    {
        TState Estimate(TInput input);
    }

    public interface ITrajectorySampler
    {
        Vector3 Sample(TrajectorySpec spec, float time);
    }

    public enum TrajectoryType
    {
        Static,
        Orbit,
        Spiral,
        Pulse,
        Sweep,
        Expansion,
        Contraction,
        FigureEight,
        RandomWalk,
        Drift,
        Stationary,
        StaticOffset
    }

    [Serializable]
    public class TrajectorySpec
    {
        public TrajectoryType type = TrajectoryType.Static;
        public Vector3 center = Vector3.zero;
        public float radius = 1f;
        public float speed = 1f;
        public float height;
        public float phase;
        public float randomness;
        public float intensity = 1f;
        public float startTime;
        public float duration;

        /// <summary>
        /// Radius, speed, intensity and duration become non-negative, and randomness lands in 0..1.
        /// Height, phase, center and startTime are left as given. DefaultTrajectorySampler repeats
        /// its own guards, so a spec still samples without this call.
        /// </summary>
        public void ClampValues()
        {
            radius = Mathf.Max(0f, radius);
            speed = Mathf.Max(0f, speed);
            intensity = Mathf.Max(0f, intensity);
            randomness = Mathf.Clamp01(randomness);
            duration = Mathf.Max(0f, duration);
        }
    }
}
