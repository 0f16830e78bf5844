namespace MixSwitchBridge.Models;

/// <summary>Rectángulo normalizado [0..1] sobre el encuadre completo (para zoom/pan local).</summary>
public sealed class CropRect
{
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }

    public CropRect() { }

    /// <summary>
    /// Values are stored as given; nothing clamps them to 0..1 or checks W and H.
    /// </summary>
    public CropRect(double x, double y, double w, double h)
    {
        X = x;
        Y = y;
        W = w;
        H = h;
    }
}
