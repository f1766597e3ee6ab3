// Stand-in for the drawing library (namespace Drawing), a renderer: a CommandBuilder records each shape and
// label with its position, text and colour, and Dispose submits them as the frame on screen, which the host
// reads from DrawingManager.onScreen.
using UnityEngine;
using Unity.Mathematics;

namespace Drawing
{
    public record Command(string shape, Vector3 position, string text = null, Color color = default);

    public static class DrawingManager
    {
        private static CommandBuilder submitted;

        /// <summary>What was submitted during the last frame, or null.</summary>
        public static CommandBuilder onScreen => submitted?.frame == Engine.frameCount ? submitted : null;

        public static CommandBuilder GetBuilder(bool renderInGame) => new();

        internal static void Submit(CommandBuilder builder) => submitted = builder;
    }

    public class CommandBuilder : IDisposable
    {
        public Camera[] cameraTargets;
        public readonly List<Command> commands = new();
        internal int frame;
        private Transform space;

        public void SphereOutline(Vector3 center, float radius) => commands.Add(new("SphereOutline", center));
        public void WireBox(Vector3 center, Quaternion rotation, float3 size, Color color = default) => commands.Add(new("WireBox", center, null, color));
        public void WireMesh(Mesh mesh) => commands.Add(new("WireMesh", space.position));
        public void Label2D(Vector3 position, string text, float sizeInPixels, Color color) => commands.Add(new("Label2D", position, text, color));
        public void Cross(Vector3 position, Color color) => commands.Add(new("Cross", position, null, color));

        public LocalSpace InLocalSpace(Transform transform)
        {
            space = transform;
            return new LocalSpace(this);
        }

        public void Dispose()
        {
            frame = Engine.frameCount;
            DrawingManager.Submit(this);
        }

        public class LocalSpace(CommandBuilder builder) : IDisposable
        {
            public void Dispose() => builder.space = null;
        }
    }
}
