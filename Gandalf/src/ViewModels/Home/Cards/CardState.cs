/*
 * Three card states declared on one line: Connected 0, Muted 1, Disconnected 2.
 */
namespace Gandalf.ViewModels.Home.Cards
{
    public enum CardState
    {
        Connected, Muted, Disconnected
    }
}
