/*
 * Checks how OpenScheduleForm turns five text boxes (start date, end date, start time, end time,
 * daily minimum) into an OpenPeriod. It also checks the range rules and messages of Validate, and
 * the Preview text returned with an error flag.
 */
using JaltaBex.Core;
using Xunit;

namespace JaltaBex.Tests.Core;

public class OpenScheduleFormTests
{
    [Fact]
    public void Parse_reads_the_boxes_and_blank_means_no_filter()
    {
        // A one-digit hour ("9:05") is accepted and the minimum is trimmed.
        Assert.Equal(new OpenPeriod(new(2025, 3, 1), new(2025, 3, 2), new TimeOnly(9, 5), new TimeOnly(18, 0), 3),
            new OpenScheduleForm("01/03/2025", "02/03/2025", "9:05", "18:00", " 3 ").Parse());
        // Blank or whitespace boxes become null.
        Assert.Equal(new OpenPeriod(new(2025, 3, 1), new(2025, 3, 1), null, null, null),
            new OpenScheduleForm("01/03/2025", "01/03/2025", "", " ", "").Parse());
    }

    [Theory]
    [InlineData(1, 0, "08:00", 1, "A data final é anterior à inicial.")]
    [InlineData(0, 366, "08:00", 1, "O período pode ter no máximo 366 dias.")]
    [InlineData(0, 0, null, 1, "Informe o início e o fim da faixa de horário, ou deixe os dois vazios.")]
    [InlineData(0, 0, "10:00", 1, "O início e o fim da faixa de horário são iguais.")]
    [InlineData(0, 0, "08:00", 501, "O mínimo por dia deve ficar entre 1 e 500.")]
    public void Validate_refuses(int from, int to, string? end, int min, string message)
    {
        DateOnly day = new(2024, 1, 1);
        var ex = Assert.Throws<ArgumentException>(() => OpenScheduleForm.Validate(day.AddDays(from), day.AddDays(to),
            new TimeOnly(10, 0), end is null ? null : TimeOnly.Parse(end), min));
        Assert.Equal(message, ex.Message);
    }

    [Fact]
    public void Validate_accepts_a_full_leap_year_and_an_overnight_window() =>
        OpenScheduleForm.Validate(new(2024, 1, 1), new(2024, 12, 31), new TimeOnly(22, 0), new TimeOnly(2, 0), 500);

    [Fact]
    public void Preview_restates_the_filter_or_says_what_is_wrong()
    {
        // The bool is true when the text is an error message rather than a restatement of the
        // filter.
        Assert.Equal(("Procurado em toda a programação de 01/03/2025, das 09:05 às 18:00 · mínimo 3 por dia. Dias passados são varridos nas gravações existentes.", false),
            new OpenScheduleForm("01/03/2025", "01/03/2025", "9:05", "18:00", "3").Preview());
        Assert.Equal(("Horário inválido no início da faixa: \"9h\". Use HH:mm.", true), new OpenScheduleForm("01/03/2025", "02/03/2025", "9h", "10:00", "").Preview());
        Assert.Equal(("O mínimo por dia deve ser um número.", true), new OpenScheduleForm("01/03/2025", "02/03/2025", "", "", "dez").Preview());
    }
}
