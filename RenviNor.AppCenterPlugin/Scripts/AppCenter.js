// The App Center's installation progress: queryProgress() polls the progress service and shows
// each item until one reaches 100, then refreshes the page's data.
function installationInProgress(message) {
    $('#ProgressMessage').text(message);
}

function queryProgress() {
    $.ajax({
        type: 'POST',
        url: 'Model/QueryProgressService.asmx/QueryProgressItem',
        contentType: 'application/json; charset=utf-8',
        data: '{}',
        dataType: 'json',
        success: function (result) {
            var completed = false;
            $.each($.parseJSON(result.d), function (i, item) {
                $('#Progress').append($('<li/>').text(item.Percentage + '% ' + item.Title + ' ' + item.Message));
                completed = completed || item.Percentage >= 100;
            });
            if (completed) {
                $('#ReBindDataButton').click();
            } else {
                setTimeout(queryProgress, 1000);
            }
        }
    });
}
