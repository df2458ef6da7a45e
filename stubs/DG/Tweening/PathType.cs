// Stand-in for DOTween's PathType (DG.Tweening): the curve drawn through a path's waypoints.
namespace DG.Tweening
{
    public enum PathType
    {
        CatmullRom
    }
}
