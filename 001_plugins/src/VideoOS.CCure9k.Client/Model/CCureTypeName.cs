/*
 * Names the CCure object kinds as a plain enum, numbered from zero starting with Privilege.
 */
namespace VideoOS.CCure9k.Client.Model
{
    /// <summary>
    /// CCureTypeName - TypeName wrapper.
    /// </summary>
    public enum CCureTypeName
    {
        Privilege,
        Personnel,
        Credential,
        Clearance,
        Door,
        Input,
        Output,
        Reader,
        Controller,
        Elevator,
        Event
    }
}
