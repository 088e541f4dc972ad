namespace RenviNor.PageFlowService
{
    public interface IPageFlowService
    {
        /// <summary>
        /// The declared page with the highest priority; among equals, the first declared. Null
        /// when no started bundle declares one.
        /// </summary>
        PageNode FirstPageNode { get; }
    }
}
