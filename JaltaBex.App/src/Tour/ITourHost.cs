using System.Threading.Tasks;

namespace JaltaBex.App.Tour
{
    /// <summary>
    /// Contrato para o Tour chamar ações do host sem dependência direta de WPF.
    /// </summary>
    public interface ITourHost
    {
        /// <summary>
        /// True quando o host pode executar ações interativas do Tour.
        /// </summary>
        bool CanRunTourActions { get; }

        /// <summary>
        /// Executa uma ação interativa do Tour.
        /// </summary>
        Task RunTourActionAsync(string action);

        /// <summary>
        /// Encerra o Tour.
        /// </summary>
        void EndTour();
    }
}
