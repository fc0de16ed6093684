/*
 * Defines a two-member enum whose values are Plain and EfCore.
 */
namespace RunThat.Engine;

public enum ConnectionMode
{
    Plain,
    EfCore,
}
