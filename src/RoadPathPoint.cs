/*
 * Holds a path point's GameObject and position; Initialize sets both and renames the object to
 * "Point".
 */
using UnityEngine;

[System.Serializable]
public class RoadPathPoint : MonoBehaviour
{
    public GameObject PointObj;
    public Vector3    PointPosition;

    public void Initialize(GameObject obj,Vector3 pointPosition)
    {
        PointObj        = obj;
        PointObj.name   = "Point";
        PointPosition   = pointPosition;
    }
}
