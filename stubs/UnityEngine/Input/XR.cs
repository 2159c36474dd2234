// Stand-in for UnityEngine.XR (InputDevices, InputDevice, InputFeatureUsage, CommonUsages, XRNode, XRSettings): devices exist once the host or a test gives them a value.
using System.Collections.Generic;

namespace UnityEngine.XR
{
    public enum XRNode { Head = 3, LeftHand = 4, RightHand = 5 }

    public struct InputFeatureUsage<T>
    {
        public InputFeatureUsage(string name) { this.name = name; }
        public string name { get; }
    }

    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<float> batteryLevel = new InputFeatureUsage<float>("BatteryLevel");
    }

    public struct InputDevice
    {
        readonly Dictionary<string, object> values;
        internal InputDevice(string name, Dictionary<string, object> values) { this.name = name; this.values = values; }

        public string name { get; }
        public bool isValid => values != null;

        /// <summary>
        /// Only the float overload exists here; Unity has one for each feature value type.
        /// </summary>
        public bool TryGetFeatureValue(InputFeatureUsage<float> usage, out float value)
        {
            value = 0f;
            if (values == null || !values.TryGetValue(usage.name, out var v) || !(v is float f)) return false;
            value = f;
            return true;
        }
    }

    public static class InputDevices
    {
        static readonly Dictionary<XRNode, Dictionary<string, object>> devices = new Dictionary<XRNode, Dictionary<string, object>>();

        static InputDevices() { Driver.OnReset += devices.Clear; }

        /// <summary>
        /// The device's name here is the node's name, such as "Head"; in Unity it is the name the
        /// hardware reports.
        /// </summary>
        public static InputDevice GetDeviceAtXRNode(XRNode node) =>
            devices.TryGetValue(node, out var v) ? new InputDevice(node.ToString(), v) : default;

        // Stand-in: connects the device at node (if needed) and sets one feature, e.g. Set(XRNode.Head, "BatteryLevel", 0.87f).
        public static void Set(XRNode node, string usage, object value)
        {
            if (!devices.TryGetValue(node, out var v)) devices[node] = v = new Dictionary<string, object>();
            v[usage] = value;
        }

        public static void Disconnect(XRNode node) => devices.Remove(node);
    }

    public static class XRSettings
    {
        static XRSettings() { Driver.OnReset += () => eyeTextureResolutionScale = 1f; }
        public static float eyeTextureResolutionScale { get; set; } = 1f;
    }
}
