/*
 * Wraps a build piece's Transform while it is being edited. The constructor caches the Rigidbody
 * and WearNTear, claims network ownership, fetches the ZDO and records the starting pose. Each
 * position or rotation change updates the transform, writes the new value to the ZDO, sends an
 * update RPC through PrecisionMove and clears rigidbody velocities. Without a ZDO, changes are
 * applied only locally and an error is logged.
 */
using UnityEngine;

namespace ValheimPrecisionMove;
public class ValheimSelectedObject : ISelectedObject
{
	public Transform transform;
	public ZDO zdo;
	public Renderer renderer;
	public Rigidbody rb;
	public WearNTear wnt;

	/// <summary>
	/// Captured once, at construction, and used by ResetPose to return the piece to where the
	/// selection began.
	/// </summary>
	Pose startPose;

	public ValheimSelectedObject(Transform transform)
	{
		this.transform = transform;

		rb = transform.GetComponent<Rigidbody>();
		wnt = transform.GetComponent<WearNTear>();
		if (!wnt) RuntimeGizmoController.logger.LogWarning("WNT not found for " + transform.name);

		startPose = new Pose(transform.position, transform.rotation);

		var nview = transform.GetComponent<ZNetView>();
		if (nview != null)
		{
			// Ownership is claimed before the ZDO is read, so this client can then write position
			// and rotation to it.
			nview.ClaimOwnership();
			zdo = nview.GetZDO();
			if (zdo == null) RuntimeGizmoController.logger.LogError("ZDO not found for " + transform.name);
		}
		else
		{
			RuntimeGizmoController.logger.LogError("ZNetView not found for " + transform.name);
		}
	}

	public Transform GetTransform()
	{
		return transform;
	}

	public bool HasRigidbody => rb != null;

	public Vector3 GetPivotPosition(RuntimeGizmoController.EPivotMode mode)
	{
		if (mode == RuntimeGizmoController.EPivotMode.Center)
		{
			// Find the object's mesh center by finding the average bounds of child renderers.
			if (!renderer)
			{
				// The MeshRenderer with the largest bounds diagonal is chosen and cached in
				// renderer, so the search runs only on the first Center request. If there is no
				// active mesh, the pivot is the transform position.
				MeshRenderer[] mrs = transform.GetComponentsInChildren<MeshRenderer>(false);
				float maxSize = float.MinValue;
				foreach (var mr in mrs)
				{
					float curSize = mr.bounds.size.sqrMagnitude;
					if ((renderer == null) || curSize > maxSize)
					{
						maxSize = curSize;
						renderer = mr;
					}
				}
			}

			if (renderer) return renderer.bounds.center;
		}

		return transform.position;
	}

	public bool PerformDeselect(Transform target)
	{
		if (transform == target)
		{
			// Support is reset before the Deselect notification is sent, and only when the target
			// matches. Otherwise false is returned and nothing changes.
			if (wnt) wnt.ResetSupport();
			PrecisionMove.instance.SendRPCOnSelectionChanged(PrecisionMove.ZDOSelectionAction.Deselect, this);

			return true;
		}
		return false;
	}

	public void SetPosition(Vector3 pos)
	{
		transform.position = pos;

		if (zdo != null)
		{
			zdo.SetPosition(transform.position);
			PrecisionMove.instance.SendRPCUpdatePiece(PrecisionMove.ZDOAction.Move, this);

			// Velocities are cleared after each synced move, so a physics body doesn't keep
			// drifting from the placed pose.
			if (rb) rb.ResetVelocities();
		}
		else
		{
			PrecisionMove.logger.LogError("Cannot sync position: ZDO not found for selected build piece");
		}
	}

	public void SetRotation(Quaternion rot)
	{
		transform.rotation = rot;

		if (zdo != null)
		{
			zdo.SetRotation(transform.rotation);
			PrecisionMove.instance.SendRPCUpdatePiece(PrecisionMove.ZDOAction.Rotate, this);

			if (rb) rb.ResetVelocities();
		}
		else
		{
			PrecisionMove.logger.LogError("Cannot sync rotation: ZDO not found for selected build piece");
		}
	}

	public void ResetPose()
	{
		if (rb) rb.ResetVelocities();
		// Each of these calls syncs and sends its own RPC, so a reset produces two updates, a move
		// followed by a rotate.
		SetPosition(startPose.position);
		SetRotation(startPose.rotation);
	}
}
