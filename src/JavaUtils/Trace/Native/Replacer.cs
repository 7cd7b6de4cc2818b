/*
 * Holds an OldText and the NewText that pairs with it.
 */
namespace JavaUtils.Trace.Native
{
  public class Replacer
  {
    public Replacer()
    {
    }

    public string OldText;
    public string NewText;
  }
}
