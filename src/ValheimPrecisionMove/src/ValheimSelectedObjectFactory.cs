/*
 * Builds a ValheimSelectedObject for a Transform and announces the Select action through
 * PrecisionMove before returning the wrapper.
 */
namespace ValheimPrecisionMove;

public class ValheimSelectedObjectFactory : ISelectedObjectFactory
{
    public ISelectedObject Create(UnityEngine.Transform transform)
    {
        var target = new ValheimSelectedObject(transform);
        PrecisionMove.instance.SendRPCOnSelectionChanged(PrecisionMove.ZDOSelectionAction.Select, target);

        return target;
    }
}
