/*
 * Serves MVC actions that list, create, edit and delete Movie objects kept in the list that
 * MovieList.GetMovies() returns. Adding, removing and the Index read each run inside a lock on
 * that list object. A successful change redirects to Index. When validation fails, the form is
 * shown again with the submitted movie.
 */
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
            lock (movieList.GetMovies())
            {
                // The movies are copied while the lock is held, so the view enumerates this copy
                // rather than the live list.
                return View(new List<Movie>(movieList.GetMovies()));
            }
        }

        public ActionResult CreateNew()
        {
            var movie = Movie.NewMovie();
            return View(movie);
        }

        public ActionResult SaveNewMovie(Movie movie)
        {
            if (!ModelState.IsValid)
            {
                return View("CreateNew", movie);
            }
            var movieList = new MovieList();
            lock (movieList.GetMovies())
            {
                movieList.GetMovies().Add(movie);
            }

            return RedirectToAction("Index");
        }

        [HttpGet]
        public ActionResult EditMovie(int id)
        {
            var movieList = new MovieList().GetMovies();
            var movie = movieList.Find(p => p.Id == id);
            return View(movie);
        }

        [HttpPost]
        public ActionResult EditMovie(Movie movie)
        {
            if (!ModelState.IsValid)
            {
                return View(movie);
            }
            var movieList = new MovieList().GetMovies();
            var movieInDB = movieList.Find(p => p.Id == movie.Id);
            // A posted Id that matches no stored movie gives 404. Otherwise only Name and Rating
            // are copied onto the stored object.
            if (movieInDB == null)
            {
                return HttpNotFound();
            }
            movieInDB.Name = movie.Name;
            movieInDB.Rating = movie.Rating;

            return RedirectToAction("Index");
        }
        public ActionResult DeleteMovie(int id)
        {
            lock (new MovieList().GetMovies())
            {
                // If no movie has this id, Find returns null and Remove deletes nothing.
                new MovieList().GetMovies().Remove(new MovieList().GetMovies().Find(p => p.Id == id));
            }
            return RedirectToAction("Index");
        }
    }
}
