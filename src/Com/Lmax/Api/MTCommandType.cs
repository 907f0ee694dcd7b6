namespace Com.Lmax.Api
{
    /// <summary>
    /// The command types a terminal queues through the bridge's SetCommand.
    /// </summary>
    public enum MTCommandType
    {
        MT_COMMAND_ADD_SYMBOL = 1,
        MT_COMMAND_REMOVE_SYMBOL = 2,
        MT_COMMAND_UPDATE_SYMBOL_LIST = 3
    }
}
