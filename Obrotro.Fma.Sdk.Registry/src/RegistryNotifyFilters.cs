/*
 * Combinable bit flags that name the kinds of registry change a key wait watches.
 */
namespace Obrotro.Fma.Sdk.Registry
{
	using System;

	[Flags]
	public enum RegistryNotifyFilters
	{
		NameChange = 1,
		AttributeChange = 2,
		ValueChange = 4,
		SecurityChange = 8
    }
}
