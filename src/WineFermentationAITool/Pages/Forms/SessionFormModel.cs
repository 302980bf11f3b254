using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Newtonsoft.Json;
using System;

namespace WineFermentationAITool.Pages.Forms
{
    /// <summary>
    /// A settings form: GET shows the settings kept in session under SessionKey, and POST stores
    /// the posted ones there and goes on to NextPage.
    /// </summary>
    public abstract class SessionFormModel<TModel> : PageModel where TModel : new()
    {
        [BindProperty]
        public TModel Settings { get; set; }

        protected abstract string SessionKey { get; }

        protected abstract string NextPage { get; }

        public void OnGet()
        {
            String modelString = HttpContext.Session.GetString(SessionKey);
            Settings = modelString == null ? new TModel() : JsonConvert.DeserializeObject<TModel>(modelString);
        }

        public IActionResult OnPost()
        {
            HttpContext.Session.SetString(SessionKey, JsonConvert.SerializeObject(Settings));
            return RedirectToPage(NextPage);
        }
    }
}
