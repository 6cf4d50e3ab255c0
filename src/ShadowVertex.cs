/*
 * Defines a tightly packed vertex format for XNA Framework rendering, made of a position, a color
 * and two four-component rays sent as texture coordinates 0 and 1. The static constructor builds
 * one shared VertexDeclaration whose byte offsets follow the field order, and the explicit
 * IVertexType property gives it to the graphics device. Equality compares all four fields.
 */
namespace WelveRex
{
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Sequential layout with Pack = 1 places the fields at byte offsets 0, 16, 20 and 36, which
    /// are the offsets the declaration lists, so reordering or resizing a field breaks the match.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ShadowVertex : IVertexType
    {
        public static readonly VertexDeclaration VertexDeclaration;

        public Vector4 Position;

        public Color Color;

        public Vector4 InnerRay;

        public Vector4 OuterRay;

        /// <summary>
        /// The first texture-coordinate argument becomes InnerRay (usage index 0) and the second
        /// becomes OuterRay (usage index 1).
        /// </summary>
        public ShadowVertex(Vector4 position, Color color, Vector4 textureCoordinate1, Vector4 textureCoordinate2)
        {
            this.Position = position;
            this.Color = color;
            this.InnerRay = textureCoordinate1;
            this.OuterRay = textureCoordinate2;
        }

        VertexDeclaration IVertexType.VertexDeclaration
        {
            get { return ShadowVertex.VertexDeclaration; }
        }

        [SuppressMessage("ReSharper", "NonReadonlyFieldInGetHashCode")]
        public override int GetHashCode()
        {
            // Multiplying by 397 before each XOR makes field order matter, so swapping InnerRay
            // and OuterRay usually changes the hash.
            return (((((Position.GetHashCode() * 397) ^ Color.GetHashCode()) * 397) ^ InnerRay.GetHashCode()) * 397) ^ OuterRay.GetHashCode();
        }

        public override string ToString()
        {
            return "{{Position:" + this.Position + " Color:" + this.Color + " InnerRay:" + this.InnerRay + " OuterRay:" + this.OuterRay+ "}}";
        }

        public static bool operator ==(ShadowVertex left, ShadowVertex right)
        {
            return left.Position == right.Position
                && left.Color == right.Color
                && left.InnerRay == right.InnerRay
                && left.OuterRay == right.OuterRay;
        }

        public static bool operator !=(ShadowVertex left, ShadowVertex right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            // Checking the exact type first makes a boxed value of another type return false
            // instead of failing at the cast below.
            if (obj.GetType() != GetType())
                return false;

            return this == (ShadowVertex)obj;
        }

        static ShadowVertex()
        {
            // Position covers bytes 0–15, the 4-byte Color covers 16–19, InnerRay covers 20–35 and
            // OuterRay covers 36–51, so each vertex is 52 bytes.
            VertexDeclaration = new VertexDeclaration(new VertexElement(0, VertexElementFormat.Vector4, VertexElementUsage.Position, 0),
                new VertexElement(16, VertexElementFormat.Color, VertexElementUsage.Color, 0),
                new VertexElement(20, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 0),
                new VertexElement(36, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 1));
        }
    }
}
