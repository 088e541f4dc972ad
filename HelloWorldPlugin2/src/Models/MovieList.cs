/*
 * Keeps one process-wide in-memory movie list, seeded with three entries, and issues ids from a
 * thread-safe counter.
 */
using System.Collections.Generic;
using System.Web;
using System.Threading;

namespace HelloWorldPlugin2.Models
{
    /// <summary>
    /// MVC模型类MovieList，表示电影列表数据。
    /// </summary>
    public class MovieList
    {
        private static List<Movie> _movies;
        /// <summary>
        /// Runs once before first use; the seeds get ids 1 to 3 only if no id was requested
        /// earlier.
        /// </summary>
        static MovieList()
        {
            _movies = new List<Movie>();
            _movies.Add(new Movie { Id = IdGenerator.GetId(), Name = "M1", Rating = 5 });
            _movies.Add(new Movie { Id = IdGenerator.GetId(), Name = "M2", Rating = 5 });
            _movies.Add(new Movie { Id = IdGenerator.GetId(), Name = "M3", Rating = 4 });
        }

        public List<Movie> GetMovies()
        {
            // Returns the shared list itself, so changes through it reach every later caller.
            return _movies;
        }
    }

    /// <summary>
    /// Id生成器类，使用内存变量为每个实体生成一个Id。
    /// </summary>
    public static class IdGenerator
    {
        private static int _id = 0;
        public static int GetId()
        {
            // Atomic increment gives concurrent callers distinct ids; the first call returns 1.
            return Interlocked.Increment(ref _id);
        }
    }
}
