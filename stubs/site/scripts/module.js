define(function () { return "module"; });
