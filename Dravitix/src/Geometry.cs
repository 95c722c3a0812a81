/*
 * Builds a fresh ScreenGeometry from Engine.Width and Engine.Height, passing false, on every call,
 * so callers only supply the view size.
 */
namespace Dravitix;

/// <summary>엔진 화면 크기로 ScreenGeometry를 부르는 지름길</summary>
public static class Geometry
{
    public static (double OffsetX, double OffsetY, double Scale) Fit(double viewWidth, double viewHeight) =>
        new ScreenGeometry(Engine.Width, Engine.Height, false).Fit(viewWidth, viewHeight);

    public static (int X, int Y) ToAndroid(double x, double y, double viewWidth, double viewHeight) =>
        new ScreenGeometry(Engine.Width, Engine.Height, false).DisplayPoint(x, y, viewWidth, viewHeight);
}
