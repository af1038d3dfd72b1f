using System;

namespace bmstobmson {
	public static class Program {
		/// <summary>
		/// Converts each chart given as an argument and prints its log.
		/// </summary>
		public static void Main(string[] args) {
			foreach (string file in args) {
				string log = "";
				new BMSData().LoadDataFromOldBMS(file, ref log);
				Console.Write(log);
			}
		}
	}
}
