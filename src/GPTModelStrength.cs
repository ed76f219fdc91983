/*
 * Three levels whose underlying values run from 0 for Low to 2 for High.
 */
namespace AssistantDLL7
{
    public enum GPTModelStrength
    {
        Low,
        Medium,
        High
    }
}
