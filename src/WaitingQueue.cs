using System.Collections.Generic;

namespace DDCDropBox
{
    /// <summary>
    /// The first-in, first-out list of statements waiting to be sent to the database.
    /// </summary>
    public class WaitingQueue<T> : Queue<T>
    {
    }
}
