/*
 * Converts gain settings between the model's GainInfo and the BLE GainInfoBLE, choosing by IsP4P5
 * between the short bass, treble and cutoff form and the full form. It also supplies no-op logging
 * and a reflection helper.
 */
using BLE.HI;
using System.Linq;
using System.Reflection;

namespace Model
{
	public static class ModelExtensions
	{
		public static GainInfoBLE ToBLE(this GainInfo gain)
		{
			if (gain.IsP4P5)
			{
				// In the default unchecked context these casts wrap out-of-range values: a Bass of
				// 200 becomes (sbyte)-56.
				return new GainInfoBLE((sbyte)gain.Bass, (sbyte)gain.Treble, (byte)gain.CutoffFrequencySelector);
			}
			else
			{
				return new GainInfoBLE((sbyte)gain.Bass, (sbyte)gain.Middle, (sbyte)gain.Treble, (byte)gain.CrossoverFrequencyLowSelector, (byte)gain.CrossoverFrequencyHighSelector, gain.GainHandles.ToArray());
			}
		}

		public static GainInfo ToModel(this GainInfoBLE gainInfoBLE)
		{
			if (gainInfoBLE.IsP4P5)
			{
				return new GainInfo(gainInfoBLE.Bass, gainInfoBLE.Treble, (GainInfo.CutoffFrequencySelectorType)gainInfoBLE.CutoffFrequencySelector);
			}
			else
			{
				return new GainInfo(gainInfoBLE.Bass, gainInfoBLE.Middle, gainInfoBLE.Treble, (GainInfo.CrossoverFrequencySelectorType)gainInfoBLE.CrossoverFrequencyLowSelector, (GainInfo.CrossoverFrequencySelectorType)gainInfoBLE.CrossoverFrequencyHighSelector, gainInfoBLE.GainHandles.ToList());
			}
		}		

		/// <summary>
		/// Both bodies are empty, so Log and LogD calls do nothing, though callers still build
		/// their strings.
		/// </summary>
		public static void Log(this object all, string logString)
		{
		}

		public static void LogD(this object all, string logString)
		{
		}

		public static MethodInfo GetRuntimeMethodsExt(this System.Type type, string name, params System.Type[] types)
		{
			// Parameters are compared by simple type name, not full name, and the first matching
			// method is returned, or null if none matches.
			var methods = from ele in type.GetRuntimeMethods().Where(ele => ele.Name.Equals(name))
			   let param = ele.GetParameters()
			   where param.Length == types.Length && param.Select(p => p.ParameterType.Name).SequenceEqual(types.Select(t => t.Name))
			   select ele;

			return methods.FirstOrDefault();
		}
	}
}
