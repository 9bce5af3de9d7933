using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace PelraRel
{
    /// <summary>Kan dit systeem het spel draaien: DirectX 12 met shader model 6, en de Visual C++-runtime.</summary>
    internal static class Systeemcheck
    {
        [DllImport("d3d12.dll")]
        static extern int D3D12CreateDevice(IntPtr adapter, int minimumNiveau, ref Guid iid, out IntPtr apparaat);

        static Guid ID3D12Device = new Guid("189819f1-1db6-4b57-be54-1821339b85f7");
        const int FeatureLevel11 = 0xb000, FeatureShaderModel = 7, ShaderModel6 = 0x60;
        // Plaatsen in de vtable van ID3D12Device: IUnknown (3), ID3D12Object (4), dan GetNodeCount ... CheckFeatureSupport.
        const int SlotRelease = 2, SlotCheckFeatureSupport = 13;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int CheckFeatureSupportFn(IntPtr zelf, int feature, ref int data, int grootte);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate uint ReleaseFn(IntPtr zelf);

        /// <summary>
        /// "sm6", "geen_sm6" of "windows_oud" (geen DirectX 12 op dit systeem), voor de
        /// standaardadapter; kaart is de naam van de videokaart.
        /// </summary>
        public static string KanSm6(out string kaart)
        {
            kaart = Scherm.Videokaart;
            IntPtr apparaat;
            try
            {
                var iid = ID3D12Device;
                // Geen apparaat op niveau 11_0: de kaart kan geen DirectX 12, dus ook geen SM6.
                if (D3D12CreateDevice(IntPtr.Zero, FeatureLevel11, ref iid, out apparaat) < 0 || apparaat == IntPtr.Zero) return "geen_sm6";
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { return "windows_oud"; }
            try
            {
                IntPtr vtable = Marshal.ReadIntPtr(apparaat);
                var check = (CheckFeatureSupportFn)Marshal.GetDelegateForFunctionPointer(
                    Marshal.ReadIntPtr(vtable, SlotCheckFeatureSupport * IntPtr.Size), typeof(CheckFeatureSupportFn));
                // De vraag noemt het hoogste model dat we kennen; het antwoord is het hoogste dat de
                // kaart daaronder kan. Een oude runtime kent 6.0 niet en weigert de vraag.
                int model = ShaderModel6;
                int hr = check(apparaat, FeatureShaderModel, ref model, 4);
                return hr >= 0 && model >= ShaderModel6 ? "sm6" : "geen_sm6";
            }
            finally
            {
                var release = (ReleaseFn)Marshal.GetDelegateForFunctionPointer(
                    Marshal.ReadIntPtr(Marshal.ReadIntPtr(apparaat), SlotRelease * IntPtr.Size), typeof(ReleaseFn));
                release(apparaat);
            }
        }

        /// <summary>De DLL's van de Visual C++-runtime die het spel nodig heeft.</summary>
        static readonly string[] VcDlls = { "vcruntime140.dll", "vcruntime140_1.dll", "msvcp140.dll" };

        /// <summary>Staat elke runtime-DLL naast het spel (bin) of in de systeemmap?</summary>
        public static bool VcRuntimeOk(string bin)
        {
            string systeem = Environment.SystemDirectory;
            return VcDlls.All(dll => File.Exists(Path.Combine(bin ?? "", dll))
                || (!string.IsNullOrEmpty(systeem) && File.Exists(Path.Combine(systeem, dll))));
        }
    }
}
