/*
 * Declares the option sets used by song authoring as plain enums: component motion patterns, the
 * motion centre, speed evolution, rule profiles, motion correlation, painting tools and runtime
 * panel handle behaviours.
 */
namespace SpatialBehaviorEngine.SpatialMusic.Authoring
{
    public enum RealSongComponentMotionMode
    {
        Still, Policy, HarmonicAxis, HarmonicLeftRight, HarmonicFrontBack,
        Lissajous, OrbitLayers, FigureEightLayers, GlowStick, Custom,
        /// <summary>
        /// Members take integer values in declaration order, so inserting a member earlier in the
        /// list renumbers every member after it.
        /// </summary>
        OrbitHorizontalXZ,
        Corkscrew3D,
        SphericalLissajous3D,
        TrefoilKnot3D
    }

    public enum RealSongMotionCenterMode { Policy, Receiver, Custom }
    public enum RealSongSpeedEvolutionMode { Constant, Harmonic, CustomVT }
    public enum RealSongRuleProfile { Comfortable, VocalFocus, BeatDriven, Immersive, GlowStick }
    public enum RealSongMotionCorrelationMode { Independent, Melody, DrumBeat, Rhythm }
    public enum RealSongPaintingTool { Pen, Eraser, StraightLine, CurvedLine, Circle }
    public enum RuntimePanelHandleMode { Move, ScaleFromBottomRight, ScaleFromBottomLeft }
}
