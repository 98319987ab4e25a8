using System.Threading.Tasks;

namespace JaltaBex.App.ViewModels
{
    /// <summary>
    /// Contrato de carregamento da página.
    /// </summary>
    public interface IPageLoad
    {
        /// <summary>
        /// Called when the page is shown; the page's data is loaded here.
        /// </summary>
        Task LoadAsync();
    }
}
