/*
 * A plain value pair of double coordinates, X and Y, without behaviour.
 */
namespace CallistoScript
{
    public struct FloatPoint
    {
        public double X;
        public double Y;
    }
}
