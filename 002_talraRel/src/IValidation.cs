/*
 * A single check that reports whether the implementing object is valid.
 */
namespace talraRel
{
    public interface IValidation
    {
        bool IsValid();
    }
}
