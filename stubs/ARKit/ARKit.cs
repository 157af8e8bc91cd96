// Stand-in for the ARKit plug-in (a device, not the plug-in's code): the session records how it was
// run, and hit tests answer from the planes and feature points that the host has placed in it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.XR.iOS
{
    public enum UnityARAlignment { UnityARAlignmentGravity, UnityARAlignmentGravityAndHeading, UnityARAlignmentCamera }

    public enum UnityARPlaneDetection { None, Horizontal }

    [Flags]
    public enum UnityARSessionRunOption { ARSessionRunOptionResetTracking = 1, ARSessionRunOptionRemoveExistingAnchors = 2 }

    public enum ARHitTestResultType
    {
        ARHitTestResultTypeFeaturePoint = 1,
        ARHitTestResultTypeHorizontalPlane = 2,
        ARHitTestResultTypeExistingPlaneUsingExtent = 16
    }

    public struct ARPoint
    {
        public double x, y;
    }

    public struct ARKitWorldTrackingSessionConfiguration
    {
        public UnityARAlignment alignment;
        public UnityARPlaneDetection planeDetection;
        public bool getPointCloudData, enableLightEstimation;

        public ARKitWorldTrackingSessionConfiguration(UnityARAlignment alignment, UnityARPlaneDetection planeDetection, bool getPointCloudData, bool enableLightEstimation)
        {
            this.alignment = alignment;
            this.planeDetection = planeDetection;
            this.getPointCloudData = getPointCloudData;
            this.enableLightEstimation = enableLightEstimation;
        }
    }

    public struct ARHitTestResult
    {
        public ARHitTestResultType type;
        public Matrix4x4 worldTransform;
    }

    public class UnityARSessionNativeInterface
    {
        static UnityARSessionNativeInterface session;
        readonly List<(Rect extent, Matrix4x4 pose)> planes = new List<(Rect, Matrix4x4)>();
        readonly List<(Vector2 point, Matrix4x4 pose)> featurePoints = new List<(Vector2, Matrix4x4)>();

        public ARKitWorldTrackingSessionConfiguration configuration { get; private set; }
        public UnityARSessionRunOption runOptions { get; private set; }
        public int trackingResets { get; private set; }

        public static UnityARSessionNativeInterface GetARSessionNativeInterface() => session ??= new UnityARSessionNativeInterface();

        internal static void Reset() => session = null;

        /// <summary>For the host: a horizontal plane seen in the viewport's extent (0..1 each axis).</summary>
        public void AddPlane(Rect extent, Matrix4x4 pose) => planes.Add((extent, pose));

        /// <summary>For the host: a feature point seen at this viewport point.</summary>
        public void AddFeaturePoint(Vector2 point, Matrix4x4 pose) => featurePoints.Add((point, pose));

        public void RunWithConfigAndOptions(ARKitWorldTrackingSessionConfiguration config, UnityARSessionRunOption runOptions)
        {
            configuration = config;
            this.runOptions = runOptions;
            if (runOptions.HasFlag(UnityARSessionRunOption.ARSessionRunOptionRemoveExistingAnchors)) planes.Clear();
            if (!runOptions.HasFlag(UnityARSessionRunOption.ARSessionRunOptionResetTracking)) return;
            featurePoints.Clear();
            trackingResets++;
        }

        /// <summary>A known plane hits within its extent, the estimated horizontal plane of any
        /// plane hits anywhere, a feature point hits within 0.05 of the point.</summary>
        public List<ARHitTestResult> HitTest(ARPoint point, ARHitTestResultType types)
        {
            var at = new Vector2((float)point.x, (float)point.y);
            IEnumerable<Matrix4x4> hits =
                types == ARHitTestResultType.ARHitTestResultTypeExistingPlaneUsingExtent ? planes.Where(p => p.extent.Contains(at)).Select(p => p.pose)
                : types == ARHitTestResultType.ARHitTestResultTypeHorizontalPlane ? planes.Select(p => p.pose)
                : featurePoints.Where(f => (f.point - at).magnitude <= 0.05f).Select(f => f.pose);
            return hits.Select(pose => new ARHitTestResult { type = types, worldTransform = pose }).ToList();
        }
    }

    public static class UnityARMatrixOps
    {
        public static Vector3 GetPosition(Matrix4x4 matrix) => matrix.GetColumn(3);

        public static Quaternion GetRotation(Matrix4x4 matrix) => Quaternion.LookRotation(matrix.GetColumn(2), matrix.GetColumn(1));
    }

    /// <summary>The plug-in's component that drives the AR camera.</summary>
    public class UnityARCameraManager : MonoBehaviour { }
}
