using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using HelloWorldPlugin2.Models;

namespace HelloWorldPlugin2.Controllers
{
    public class HelloController : Controller
    {
        public ActionResult Index()
        {
            MovieList movieList = new MovieList();
            return View(movieList.GetMovies());
        }

        public ActionResult CreateNew()
        {
            var movie = Movie.NewMovie();
            return View(movie);
        }

        public ActionResult SaveNewMovie(Movie movie)
        {
            var movieList = new MovieList();
            movieList.GetMovies().Add(movie);

            return RedirectToAction("Index");
        }

        /// <summary>
        /// The verb attributes let MVC tell the two EditMovie actions apart; without them the
        /// request would match both and fail as ambiguous.
        /// </summary>
        [HttpGet]
        public ActionResult EditMovie(int id)
        {
            var movieList = new MovieList().GetMovies();
            // List.Find returns the first movie with this Id if several share it.
            var movie = movieList.Find(p => p.Id == id);
            return View(movie);
        }

        [HttpPost]
        public ActionResult EditMovie(Movie movie)
        {
            var movieList = new MovieList().GetMovies();
            var movieInDB = movieList.Find(p => p.Id == movie.Id);
            // Only Name and Rating are copied onto the stored entry.
            movieInDB.Name = movie.Name;
            movieInDB.Rating = movie.Rating;

            // Redirecting makes the browser reload the list view.
            return RedirectToAction("Index");
        }
        public ActionResult DeleteMovie(int id)
        {
            new MovieList().GetMovies().Remove(new MovieList().GetMovies().Find(p => p.Id == id));
            return RedirectToAction("Index");
        }
    }
}
