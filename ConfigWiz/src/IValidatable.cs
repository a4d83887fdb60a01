/*
 * Declares one check, Validate, whose bool result implementers define.
 */
namespace ConfigWiz
{
	interface IValidatable
	{
		bool Validate();
	}
}
