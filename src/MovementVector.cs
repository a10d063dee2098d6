/*
 * Plain value holding three float movement components: X, Y and Z.
 */
namespace ValheimBuildCamera
{
    internal struct MovementVector
    {
        internal float X, Y, Z;
        internal MovementVector(float x, float y, float z)
        {
            X = x; Y = y; Z = z;
        }
    }
}
