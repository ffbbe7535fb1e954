using System.Reflection;
using Xunit;

namespace RunWizard.Tests
{
	public class ErrorStringsTests
	{
		[Fact]
		public void EveryErrorStringHasAText()
		{
			// Resource properties are internal static, so they are NonPublic. The type check skips
			// ResourceManager and Culture.
			foreach (PropertyInfo property in typeof(ErrorStrings).GetProperties(BindingFlags.Static | BindingFlags.NonPublic))
			{
				if (property.PropertyType == typeof(string))
				{
					string text = (string)property.GetValue(null, null);
					Assert.False(string.IsNullOrEmpty(text), property.Name);
				}
			}
		}
	}
}
