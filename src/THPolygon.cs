/*
 * Holds a closed polygon as an ordered list of vertices plus a separate list of edge vectors
 * derived from them. Points are appended with AddPoint, and BuildEdges must then be called to
 * refresh Edges, because AddPoint does not touch the edge list. Offset translates every vertex in
 * place, which leaves existing edge vectors valid since differences between points do not change.
 * Center gives the plain average of the vertices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    public class THPolygon
    {
        private List<Vector2> points = new List<Vector2>();
        private List<Vector2> edges = new List<Vector2>();



        internal void AddPoint(Vector2 point)
        {
            points.Add(point);
        }

        /// <summary>
        /// Each edge is the next point minus the current one, so the edge count always equals the
        /// point count; for a triangle A, B, C the edges are B-A, C-B and A-C.
        /// </summary>
        internal void BuildEdges()
        {
            edges.Clear();

            Vector2 P1, P2;
            for (int i = 0; i < points.Count; i++)
            {
                P1 = points[i];
                // The last vertex wraps to the first so the polygon is closed.
                if (i + 1 >= points.Count)
                {
                    P2 = points[0];
                }
                else
                {
                    P2 = points[i + 1];
                }
                edges.Add(P2 - P1);
            }
        }

        public List<Vector2> Edges { get { return edges; } }
        public List<Vector2> Points { get { return points; } }

        /// <summary>
        /// This is the mean of the vertices, not the area centroid; with no points both components
        /// are 0 divided by 0, giving NaN.
        /// </summary>
        public Vector2 Center
        {
            get
            {
                float totalX = 0;
                float totalY = 0;
                for (int i = 0; i < points.Count; i++)
                {
                    totalX += points[i].X;
                    totalY += points[i].Y;
                }
                return new Vector2(totalX / points.Count, totalY / points.Count);
            }
        }
        
        /// <summary>
        /// Offsets the polygon points
        /// </summary>
        internal void Offset(Vector2 v)
        {
            Offset(v.X, v.Y);
        }

        /// <summary>
        /// Offsets the polygon points
        /// </summary>
        internal void Offset(float x, float y)
        {
            for (int i = 0; i < points.Count; i++)
            {
                Vector2 p = points[i];
                points[i] = new Vector2(p.X + x, p.Y + y);
            }
        }

        public override string ToString()
        {
            string sRet = "";
            for (int i = 0; i < points.Count; i++)
            {
                if (sRet != "")
                {
                    sRet = sRet + " ";
                }
                // Produces each point in braces, separated by single spaces.
                sRet = sRet + "{" + points[i].ToString() + "}";
            }
            return sRet;
        }
    }
}
