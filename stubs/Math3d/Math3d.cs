// Stand-in for the Math3d geometry helpers (a Unity community script in the global namespace).
using UnityEngine;

public static class Math3d
{
    private const float Epsilon = 0.000001f;

    /// <summary>
    /// Closest points of two infinite lines, each given by a point and a direction. Returns false
    /// and leaves the points at zero when the lines are parallel.
    /// </summary>
    public static bool ClosestPointsOnTwoLines(ref Vector3 closestPointLine1, ref Vector3 closestPointLine2,
        Vector3 linePoint1, Vector3 lineVec1, Vector3 linePoint2, Vector3 lineVec2)
    {
        closestPointLine1 = Vector3.zero;
        closestPointLine2 = Vector3.zero;

        float a = Vector3.Dot(lineVec1, lineVec1);
        float b = Vector3.Dot(lineVec1, lineVec2);
        float e = Vector3.Dot(lineVec2, lineVec2);
        float d = a * e - b * b;
        if (Mathf.Abs(d) < Epsilon)
        {
            return false;
        }

        Vector3 r = linePoint1 - linePoint2;
        float c = Vector3.Dot(lineVec1, r);
        float f = Vector3.Dot(lineVec2, r);

        float s = (b * f - c * e) / d;
        float t = (a * f - c * b) / d;

        closestPointLine1 = linePoint1 + lineVec1 * s;
        closestPointLine2 = linePoint2 + lineVec2 * t;
        return true;
    }

    /// <summary>
    /// Whether the point, projected onto the rectangle's plane, lies inside the rectangle (edges
    /// included). The four corners may come in any order.
    /// </summary>
    public static bool IsPointInRectangle(Vector3 point, Vector3 rectA, Vector3 rectC, Vector3 rectB, Vector3 rectD)
    {
        Vector3[] corners = { rectA, rectB, rectC, rectD };
        Vector2[] flat = Flatten(corners, out Vector3 origin, out Vector3 axisU, out Vector3 axisV);
        return IsInsideQuad(Project(point, origin, axisU, axisV), flat);
    }

    /// <summary>
    /// Whether the segment from linePoint1 to linePoint2, projected onto the rectangle's plane,
    /// touches the rectangle: an end lies inside or the segment crosses it. The four corners may
    /// come in any order.
    /// </summary>
    public static bool IsLineInRectangle(Vector3 linePoint1, Vector3 linePoint2, Vector3 rectA, Vector3 rectB, Vector3 rectC, Vector3 rectD)
    {
        Vector3[] corners = { rectA, rectB, rectC, rectD };
        Vector2[] flat = Flatten(corners, out Vector3 origin, out Vector3 axisU, out Vector3 axisV);
        Vector2 start = Project(linePoint1, origin, axisU, axisV);
        Vector2 end = Project(linePoint2, origin, axisU, axisV);

        if (IsInsideQuad(start, flat) || IsInsideQuad(end, flat))
        {
            return true;
        }

        // With both ends outside, the segment meets the rectangle only by crossing one of its
        // edges or diagonals; all six corner pairs are tried since the order is unknown.
        for (int i = 0; i < 4; i++)
        {
            for (int j = i + 1; j < 4; j++)
            {
                if (SegmentsIntersect(start, end, flat[i], flat[j]))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Expresses the corners in 2D coordinates of their own plane, spanned from the first corner
    /// by its farthest neighbour and the direction across the largest corner triangle.
    /// </summary>
    private static Vector2[] Flatten(Vector3[] corners, out Vector3 origin, out Vector3 axisU, out Vector3 axisV)
    {
        origin = corners[0];
        axisU = Vector3.zero;
        float bestLength = 0f;
        for (int i = 1; i < corners.Length; i++)
        {
            Vector3 edge = corners[i] - origin;
            if (edge.sqrMagnitude > bestLength)
            {
                bestLength = edge.sqrMagnitude;
                axisU = edge;
            }
        }

        axisU = bestLength > Epsilon ? axisU.normalized : Vector3.right;

        axisV = Vector3.zero;
        float bestSide = 0f;
        for (int i = 1; i < corners.Length; i++)
        {
            Vector3 edge = corners[i] - origin;
            Vector3 side = edge - axisU * Vector3.Dot(edge, axisU);
            if (side.sqrMagnitude > bestSide)
            {
                bestSide = side.sqrMagnitude;
                axisV = side;
            }
        }

        if (bestSide > Epsilon)
        {
            axisV = axisV.normalized;
        }
        else
        {
            // Degenerate corners: fall back to the horizontal direction across axisU.
            axisV = Vector3.Cross(Vector3.up, axisU);
            axisV = axisV.sqrMagnitude > Epsilon ? axisV.normalized : Vector3.forward;
        }

        Vector2[] flat = new Vector2[corners.Length];
        for (int i = 0; i < corners.Length; i++)
        {
            flat[i] = Project(corners[i], origin, axisU, axisV);
        }

        return flat;
    }

    private static Vector2 Project(Vector3 point, Vector3 origin, Vector3 axisU, Vector3 axisV)
    {
        Vector3 offset = point - origin;
        return new Vector2(Vector3.Dot(offset, axisU), Vector3.Dot(offset, axisV));
    }

    /// <summary>
    /// Inside the convex quad of four corners in any order: inside one of the four triangles that
    /// three of the corners make.
    /// </summary>
    private static bool IsInsideQuad(Vector2 point, Vector2[] corners)
    {
        return IsInsideTriangle(point, corners[0], corners[1], corners[2])
               || IsInsideTriangle(point, corners[0], corners[1], corners[3])
               || IsInsideTriangle(point, corners[0], corners[2], corners[3])
               || IsInsideTriangle(point, corners[1], corners[2], corners[3]);
    }

    private static bool IsInsideTriangle(Vector2 point, Vector2 a, Vector2 b, Vector2 c)
    {
        float area = Cross(b - a, c - a);
        if (Mathf.Abs(area) < Epsilon)
        {
            return false;
        }

        float side1 = Cross(b - a, point - a);
        float side2 = Cross(c - b, point - b);
        float side3 = Cross(a - c, point - c);
        bool hasNegative = side1 < -Epsilon || side2 < -Epsilon || side3 < -Epsilon;
        bool hasPositive = side1 > Epsilon || side2 > Epsilon || side3 > Epsilon;
        return !(hasNegative && hasPositive);
    }

    private static bool SegmentsIntersect(Vector2 p1, Vector2 p2, Vector2 q1, Vector2 q2)
    {
        float d1 = Cross(q2 - q1, p1 - q1);
        float d2 = Cross(q2 - q1, p2 - q1);
        float d3 = Cross(p2 - p1, q1 - p1);
        float d4 = Cross(p2 - p1, q2 - p1);
        return ((d1 > 0f && d2 < 0f) || (d1 < 0f && d2 > 0f))
               && ((d3 > 0f && d4 < 0f) || (d3 < 0f && d4 > 0f));
    }

    private static float Cross(Vector2 a, Vector2 b)
    {
        return a.x * b.y - a.y * b.x;
    }
}
