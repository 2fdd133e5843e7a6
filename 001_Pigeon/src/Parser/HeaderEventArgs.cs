/*
 * Carries one header's name and value, both fixed once constructed.
 */
using System;

namespace Pigeon.Parser {
	public class HeaderEventArgs : EventArgs {
		public HeaderEventArgs(string name, string value) {
			Name = name;
			Value = value;
		}

		public string Name { get; private set; }

		public string Value { get; private set; }
	}
}
